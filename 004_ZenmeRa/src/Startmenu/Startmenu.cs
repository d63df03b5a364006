/*
 * Sends start-menu and desktop link creation and removal to each platform's own code, checking
 * macOS first, then Linux, then Windows. macOS gets app links in ~/Applications and ~/Desktop.
 * Linux gets the desktop entry. Windows gets a start menu entry, a desktop icon and an uninstaller
 * entry. Both methods return true once a platform branch finishes and throw
 * NotImplementedException on any other OS.
 */
using System;
using System.Threading.Tasks;

using FendeLia.General.Helper;
using FendeLia.General.Logging;
using FendeLia.MacOS.Helpers;
using FendeLia.Windows.Helpers;

using ZenmeRa.Utils;

namespace ZenmeRa.Startmenu;

public class Startmenu(ShellHelpers.Level level)
{
    /// <summary>
    /// Create startmenu links amd program entries.
    /// </summary>
    /// <param name="version">Current Version of LCCommon.dll running at the moment.</param>
    /// <returns></returns>
    public async Task<bool> CreateStartmenuLinksAndProgramentry(string version)
    {
        if (OsHelper.OnMacOs())
        {
            // macOS links point at GuiExe, while Linux and Windows get FullGuiExe. The two links
            // are awaited one after the other, so if the first throws, the second is never made.
            await LinkHelper.CreateAppLink(Paths.Instance.GuiExe(), "~/Applications");
            await LinkHelper.CreateAppLink(Paths.Instance.GuiExe(), "~/Desktop");
            return true;
        }
        if (OsHelper.OnLinux())
        {
            LinuxStartmenu.CreateStartmenuEntry(Paths.Instance.FullGuiExe(), Paths.Instance.Launcher);
            return true;
        }
        if (OsHelper.OnWindows())
        {
            WindowsStartmenu.CreateStartmenuEntry(Paths.Instance.FullGuiExe());
            WindowsStartmenu.CreateDesktopIcon(Paths.Instance.FullGuiExe());
            // version is used only here, where it is passed on to the uninstaller entry.
            WindowsStartmenu.CreateUninstaller(version);
            return true;
        }
        // Other platforms throw rather than return false.
        throw new NotImplementedException("unknown os");
    }

    /// <summary>
    /// Removes all link and folders for startmenu and desktop.
    /// </summary>
    /// <returns></returns>
    public async Task<bool> RemoveStartmenuLinksAndProgramentry()
    {
        if (OsHelper.OnMacOs())
        {
            // Removal mirrors creation: the same two folders on macOS, and on Windows the same
            // three items.
            await LinkHelper.RemoveLink(Paths.Instance.GuiExe(), "~/Applications");
            await LinkHelper.RemoveLink(Paths.Instance.GuiExe(), "~/Desktop");
            return true;
        }
        if (OsHelper.OnLinux())
        {
            LinuxStartmenu.RemoveStartmenuEntry();
            return true;
        }
        if (OsHelper.OnWindows())
        {
            WindowsStartmenu.RemoveStartmenuEntry();
            WindowsStartmenu.RemoveDesktopIcon();
            WindowsStartmenu.RemoveUninstaller();
            return true;
        }
        throw new NotImplementedException("os not supported");
    }
}
