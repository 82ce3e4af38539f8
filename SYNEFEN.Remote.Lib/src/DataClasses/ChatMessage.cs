using System;

namespace SYNEFEN.Remote.Lib.DataClasses
{
    /// <summary>
    /// One chat line between the user and the supporter; an attachment carries its stored key.
    /// </summary>
    public class ChatMessage
    {
        /// <summary>"user", "system", or the supporter's side.</summary>
        public string Sender { get; set; }
        public string SenderDisplay { get; set; }
        /// <summary>"text", "image" or "file".</summary>
        public string Kind { get; set; }
        public string Text { get; set; }
        public string FileName { get; set; }
        public string Mime { get; set; }
        public long FileSize { get; set; }
        public string S3Key { get; set; }
        public DateTime TimestampUtc { get; set; }
    }
}
