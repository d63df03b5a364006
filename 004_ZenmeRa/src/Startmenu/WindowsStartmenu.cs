/*
 * Handles per-user Windows install integration: an uninstall entry under the current user's
 * Uninstall registry key, a desktop shortcut, and a start-menu folder holding the client shortcut
 * and, in one case, an uninstall shortcut. CreateUninstaller writes the registry entry under a
 * fixed GUID subkey. When the Uninstall key cannot be opened, it creates a start-menu shortcut
 * that runs the installer with "uninstall" instead. Each Remove method undoes one piece. All shell
 * work goes through ShellHelpers at user level.
 */
using Microsoft.Win32;
using FendeLia.Windows.Helpers;
using System;
using FendeLia.General.Logging;
using ZenmeRa.Utils;

namespace ZenmeRa.Startmenu
{
	public static class WindowsStartmenu
    {
		private const string UNINSTALL_REG_KEY_PATH	    = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
		private const string DESKTOP_ICON_SHORTCUT_NAME = @"Talrolia";
        private const string STARTMENU_SHORTCUT_NAME    = @"Talrolia";
        private const string STARTMENU_UNINSTALL_SHORTCUT_NAME = @"Deinstallation von Talrolia";
        private const string STARTMENU_FOLDERPATH	    = @"PRITEZO";
        /// <summary>
        /// A fixed GUID lets CreateUninstaller and RemoveUninstaller address the same registry
        /// subkey across runs.
        /// </summary>
        private static readonly Guid UninstallGuid      = Guid.Parse("{1b76a5f3-ac6f-4875-a081-e9dc31ce80db}");
		/// <summary>
		/// Format "B" wraps the hyphenated GUID in braces, and that braced text is the subkey name.
		/// </summary>
		private static readonly string GuidText         = UninstallGuid.ToString("B");

		public static void CreateUninstaller(string version)
		{
			var installerPath = Paths.Instance.FullInstallerExe();

			// Opened writable because a subkey is created or updated beneath it. The using block
			// closes it on every path, including the early return.
			using (var installKey = Registry.CurrentUser.OpenSubKey(UNINSTALL_REG_KEY_PATH, true))
			{
				// OpenSubKey returns null when the key is absent. No registry values are written
				// then, and the start-menu shortcut is the only uninstall route.
				if  (installKey == null)
				{
                    Logger.W("Uninstall registry key not found, creating additional startmenu entry.");
                    CreateStartmenuUninstallEntry(installerPath, "uninstall");
					return;
				}

				try
				{
					RegistryKey key = null;
					try
					{
						// An existing subkey is reused, so running this again overwrites the
						// values instead of failing.
						key                 = installKey.OpenSubKey (GuidText, true) ?? installKey.CreateSubKey (GuidText);
						if (key == null) throw new Exception("Unable to create uninstaller '" + (UNINSTALL_REG_KEY_PATH + @"\" + GuidText) + @"'");

						Paths.Instance.MainFolder(true);
						var guiExe      = Paths.Instance.FullGuiExe();

						key.SetValue("DisplayName",         "Talrolia");
						key.SetValue("ApplicationVersion",  version);	                            //string (custom)
						key.SetValue("Publisher",           "PRITEZO Servicegesellschaft mbH");	    //string (custom)
						// The uninstall list shows the GUI executable's icon.
						key.SetValue("DisplayIcon",         guiExe);
						key.SetValue("DisplayVersion",      version);
						key.SetValue("URLInfoAbout",        "https://www.pritezo.example");
						key.SetValue("Contact",             "support@pritezo.example");             //string (custom)
						// Stored as an eight-digit year-month-day string from local time.
						key.SetValue("InstallDate",         DateTime.Now.ToString("yyyyMMdd"));     //string (custom)
						// The installer path is quoted, so a path with spaces stays one
						// argument.
						key.SetValue("UninstallString",     "\"" + installerPath + "\" uninstall");
					}
					finally
					{
						// The GUID subkey is closed even when a SetValue call throws.
						key?.Close();
					}
				}
				catch (Exception ex)
				{
					// Any failure, including the null-subkey exception above, is rethrown with the
					// original exception kept as InnerException.
					throw new Exception("An error occurred writing uninstall information to the registry. The service is fully installed but can only be uninstalled manually through the command line.", ex);
				}
			}
		}

		public static void RemoveUninstaller()
		{
			using (var installKey = Registry.CurrentUser.OpenSubKey(UNINSTALL_REG_KEY_PATH, true))
			{
				if (installKey == null)
				{
					throw new Exception("Uninstall registry key not found.");
				}

				// This overload throws if the GUID subkey does not exist, so calling it twice, or
				// after the fallback path, fails.
				installKey.DeleteSubKey(GuidText);
			}
		}

		public static void CreateDesktopIcon(string lcPath)
		{
			new ShellHelpers(ShellHelpers.Level.User).CreateDesktopIcon(DESKTOP_ICON_SHORTCUT_NAME,	                // Shortcut name
				lcPath,							                                        // Target path
				"Talrolia client by PRITEZO",                                         // Description
                null,													                // Workdir
                null);                                                                  // Custom arguments
        }

        public static void RemoveDesktopIcon()
		{
			new ShellHelpers(ShellHelpers.Level.User).DeleteDesktopIcon(DESKTOP_ICON_SHORTCUT_NAME);
		}

        /// <summary>
        /// Each deletion has its own try block, so one failure does not stop the others. Errors are
        /// only logged at debug level and never reach the caller.
        /// </summary>
        public static void RemoveLeDesktopIcons()
        {
            try
            {
                new ShellHelpers(ShellHelpers.Level.User).DeleteDesktopIcon(@"Labexchange LDT");
            }
            catch (Exception ex)
            {
                Logger.D("Cannot remove LE LDT Desktop icon " + ex.Message);
            }

            try
            {
                new ShellHelpers(ShellHelpers.Level.User).DeleteDesktopIcon(@"Labexchange PDF");
            }
            catch (Exception ex)
            {
                Logger.D("Cannot remove LE PDF Desktop icon " + ex.Message);
            }

            try
            {
                new ShellHelpers(ShellHelpers.Level.User).DeleteDesktopIcon(@"Labexchange SO");
            }
            catch (Exception ex)
            {
                Logger.D("Cannot remove LE SO Desktop icon " + ex.Message);
            }
        }

        public static void CreateStartmenuEntry(string lcPath)
        {
            // Uses the same folder as the uninstall shortcut, so RemoveStartmenuEntry deletes
            // both.
            new ShellHelpers(ShellHelpers.Level.User).CreateStartmenuEntry(
                STARTMENU_FOLDERPATH,                               // Shortcutpath
                STARTMENU_SHORTCUT_NAME,                            // Shortcut name
                lcPath,							                    // Target path
                "Talrolia client by PRITEZO",                     // Description
                null,													    // Workdir
                null);                                                    // Custom arguments
        }

        /// <summary>
        /// The args value becomes the shortcut's command-line arguments. CreateUninstaller passes
        /// "uninstall" so the shortcut runs the installer's uninstall path.
        /// </summary>
        public static void CreateStartmenuUninstallEntry(string installerPath, string args)
        {
            new ShellHelpers(ShellHelpers.Level.User).CreateStartmenuEntry(
                STARTMENU_FOLDERPATH,                               // Shortcutpath
                STARTMENU_UNINSTALL_SHORTCUT_NAME,                  // Shortcut name
                installerPath,							                    // Target path
                "Talrolia client by PRITEZO",                     // Description
                null,													    // Workdir
                args);                                                    // Custom arguments
        }

        public static void RemoveStartmenuEntry()
        {
            // Deletes the whole PRITEZO folder, taking both the client and the uninstall
            // shortcuts with it.
            new ShellHelpers(ShellHelpers.Level.User).DeleteStartmenuFolder(STARTMENU_FOLDERPATH);
        }
    }
}
