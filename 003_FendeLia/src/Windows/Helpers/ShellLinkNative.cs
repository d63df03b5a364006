using System.Runtime.InteropServices;

namespace FendeLia.Windows.Helpers
{
    public partial class ShellHelpers
    {
        /// <summary>
        /// The shell's ShellLink coclass (CLSID_ShellLink); created and cast to IShellLink.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        internal class ShellLinkNative
        {
        }
    }
}
