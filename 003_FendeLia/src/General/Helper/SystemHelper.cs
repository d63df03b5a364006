using System;
using System.Security.Principal;

namespace FendeLia.General.Helper
{
    public static class SystemHelper
    {
        /// <summary>
        /// On Windows: member of the administrators role; elsewhere: running as root.
        /// </summary>
        public static bool IsElevated()
        {
            if (OperatingSystem.IsWindows())
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }

            return Environment.IsPrivilegedProcess;
        }
    }
}
