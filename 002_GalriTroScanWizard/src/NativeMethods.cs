using System.Runtime.InteropServices;
using System.Text;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// P/Invoke declarations, loaded only from System32 so a same-named DLL beside the executable
    /// is not picked up.
    /// </summary>
    internal class NativeMethods
    {
        /// <summary>PathCompactPathExW</summary>
        /// <param name="pszOut">The buffer that contains the original path when the function is called, and that receives the modified path when the function returns. This buffer must be at least of size cchMax characters.</param>
        /// <param name="cchMax">The maximum number of generic characters to copy to pszOut, including the terminating null character.</param>
        /// <param name="dwFlags">One of the following values:#define PCS_FATAL       0x80000000#define PCS_NONE        0x00000000#define PCS_PATHTOOLONG 0x00000001#define PCS_REPLACEDCHAR0x00000002#define PCS_REMOVEDCHAR 0x00000004#define PCS_TRUNCATED   0x00000008#define PCS_SHORTENED   0x00000010</param>
        /// <returns>
        /// Returns TRUE if the operation is a success.
        /// Returns FALSE in one of the following scenarios:
        /// The resultant string exceeds the cchMax parameter, even after elements are removed.
        /// The status flag in the dwFlags parameter has a PCS_FATAL bit set..
        /// </returns>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("shlwapi.dll", SetLastError = false, CharSet = CharSet.Unicode, EntryPoint = "PathCompactPathExW")]
        public static extern bool PathCompactPathExW(
            [Out] StringBuilder pszOut,
            [MarshalAs(UnmanagedType.LPWStr)] string szPath,
            int cchMax,
            int dwFlags);
    }
}
