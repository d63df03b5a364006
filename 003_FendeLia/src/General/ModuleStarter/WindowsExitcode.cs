namespace FendeLia.General.ModuleStarter
{
    public class WindowsExitcode
    {
        /// <summary>
        /// Formats a Windows exit code as an NTSTATUS name when known, otherwise as hex, e.g.
        /// 3221225477 gives "STATUS_ACCESS_VIOLATION" and 1 gives "1".
        /// </summary>
        public static string GetNtstatusExitcodeString(uint exitCode)
        {
            return exitCode switch
            {
                // typical error codes
                0xC0000005 => "STATUS_ACCESS_VIOLATION", // maybe 32/64bit issue or old OS/API issue
                _ => $"{exitCode:X}",
            };
        }
    }
}
