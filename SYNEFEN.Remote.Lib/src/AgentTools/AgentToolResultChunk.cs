using System.Collections.Generic;

namespace SYNEFEN.Remote.Lib.AgentTools
{
    /// <summary>
    /// How a chunk of a tool's answer is meant to be shown.
    /// </summary>
    public enum AgentToolResultKind
    {
        Text,
        PlainText,
        Info,
        Table,
        Pairs,
        KeyValue,
        Error,
        FinalMessage
    }

    /// <summary>
    /// One piece of a tool's answer as it goes over the hub; a large answer is split into several,
    /// the last one carrying <see cref="IsLast"/>.
    /// </summary>
    public class AgentToolResultChunk
    {
        public string ToolId { get; set; }
        public string RequestId { get; set; }
        public AgentToolResultKind Kind { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
        public List<List<string>> Rows { get; set; } = new List<List<string>>();
        public List<AgentToolPair> Pairs { get; set; } = new List<AgentToolPair>();
        public List<string> Lines { get; set; } = new List<string>();
        public string Error { get; set; }
        public string Cursor { get; set; }
        public bool IsLast { get; set; }
    }

    public class AgentToolPair
    {
        public AgentToolPair()
        {
        }

        public AgentToolPair(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}
