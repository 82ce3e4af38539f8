using System.ComponentModel;

namespace SYNEFEN.Remote.Lib.DataClasses
{
    /// <summary>
    /// What the supporter may do once connected: ask the user first, only watch, or control.
    /// </summary>
    public enum AccessLevel
    {
        [Description("Ask first")]
        ask,

        [Description("View only")]
        readOnly,

        [Description("Full access")]
        fullAccess
    }
}
