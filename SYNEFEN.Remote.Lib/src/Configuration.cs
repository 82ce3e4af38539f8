namespace SYNEFEN.Remote.Lib
{
    /// <summary>
    /// The program's fixed settings, logged one by one at start. Not static: the logger takes it as
    /// a type argument.
    /// </summary>
    public class Configuration
    {
        public const string ProductName = "SYNEFEN Remote";
    }
}
