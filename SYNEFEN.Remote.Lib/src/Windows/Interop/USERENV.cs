using System.Runtime.InteropServices;
using System.Text;

namespace SYNEFEN.Remote.Lib.Windows.Interop
{
    /// <summary>
    /// userenv.dll: user profiles.
    /// </summary>
    public static class USERENV
    {
        /// <returns>An HRESULT; 0 on success.</returns>
        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        public static extern int CreateProfile(string pszUserSid, string pszUserName, StringBuilder pszProfilePath, uint cchProfilePath);

        [DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteProfile(string lpSidString, string lpProfilePath, string lpComputerName);
    }
}
