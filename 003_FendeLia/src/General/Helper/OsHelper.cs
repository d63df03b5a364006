using System;
using FendeLia.General.Enums;

namespace FendeLia.General.Helper
{
    public static class OsHelper
    {
        /// <summary>
        /// Any system that is neither macOS nor Linux counts as Windows.
        /// </summary>
        public static Os Platform =>
            OnMacOs() ? Os.MacOs : OnLinux() ? Os.Linux : Os.Windows;

        public static bool OnWindows()
        {
            return OperatingSystem.IsWindows();
        }

        public static bool OnMacOs()
        {
            return OperatingSystem.IsMacOS();
        }

        public static bool OnLinux()
        {
            return OperatingSystem.IsLinux();
        }
    }
}
