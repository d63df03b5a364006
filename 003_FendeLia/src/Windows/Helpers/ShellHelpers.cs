/*
 * Creates, finds and deletes Windows shell shortcut files (.lnk) on the desktop and in the start
 * menu. The Level given to the constructor decides, through the DesktopFolder and StartMenuFolder
 * properties, whether the per-user or the all-users folders are used. A link is written by
 * creating a ShellLinkNative object, setting its fields through the IShellLink COM interface and
 * saving it through IPersistFile. Reading a description works the same way in reverse, with Load.
 * Shortcuts are addressed by name with ".lnk" appended, so the name given on creation is the one
 * used to delete.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace FendeLia.Windows.Helpers
{
    public partial class ShellHelpers
    {
        #region Properties

        public enum Level
        {
            User,
            Machine
        }

        /// <summary>
        /// Set once in the constructor; every folder choice reads it.
        /// </summary>
        private readonly Level level;

        #endregion Properties

        #region Constructors

        public ShellHelpers(Level level)
        {
            this.level = level;
        }

        #endregion Constructors

        #region Public Methods and Operators

        public void CreateDesktopIcon(
            string shortcutName,
            string exePath,
            string description = null,
            string iconPath = null,
            string args = null)
        {
            // The desktop folder is not created here, unlike the start menu path.
            CreateLink(
                Environment.GetFolderPath(DesktopFolder),
                shortcutName,
                exePath,
                description: description,
                iconPath: iconPath,
                args:args);
        }

        public void DeleteDesktopIcon(string shortcutName)
        {
            var shortcut =
                Path.Combine(Environment.GetFolderPath(DesktopFolder), shortcutName + ".lnk");
            // File.Delete does not throw when the file is missing, so deleting an unknown name
            // does nothing.
            File.Delete(shortcut);
        }

        public string[] GetDesktopIconsByDescription(
            string description)
        {
            var lst = new List<string>();
            var shortcuts =
                Directory.EnumerateFiles(Environment.GetFolderPath(DesktopFolder), "*.lnk");
            foreach (var sc in shortcuts)
            {
                var desc = GetIShellLinkDescription(sc);
                // The comparison is exact and case-sensitive. The description read back is never
                // null, so passing null matches no shortcut.
                if (desc == description)
                {
                    // The returned names have no ".lnk", so they can go straight to
                    // DeleteDesktopIcon.
                    lst.Add(Path.GetFileNameWithoutExtension(sc));
                }
            }

            return lst.ToArray();
        }

        public string[] GetAllDesktopIcons()
        {
            return Directory.EnumerateFiles(Environment.GetFolderPath(DesktopFolder), "*.lnk")
                .Select(Path.GetFileNameWithoutExtension)
                .ToArray();
        }

        public void DeleteDesktopIconsByDescription(string description)
        {
            // Each shortcut is loaded once to read its description and is then deleted by name.
            var icons = this.GetDesktopIconsByDescription(description);
            foreach (var icon in icons)
            {
                var lnk =
                    Path.Combine(Environment.GetFolderPath(DesktopFolder), icon + ".lnk");
                File.Delete(lnk);
                General.Logging.Logger.D("Deleted desktop icon " + icon);
            }
        }

        public void CreateStartmenuEntry(
            string folderpathInStartmenu,
            string shortcutName,
            string exePath,
            string description = null,
            string iconPath = null,
            string args = null)
        {
            // For "Tools\App" at user level, the entry goes into the user's Start
            // Menu\Programs\Tools\App folder.
            var target =
                Path.Combine(
                    Environment.GetFolderPath(StartMenuFolder),
                    "Programs",
                    folderpathInStartmenu
                    );

            // CreateDirectory makes every missing folder in the path and does nothing when the
            // folder already exists, so the save in CreateLink has a folder to write to.
            Directory.CreateDirectory(target);

            CreateLink(target, shortcutName, exePath, description: description, iconPath: iconPath, args: args);
        }

        public void DeleteStartmenuFolder(string folderpathInStartmenu)
        {
            var target =
                Path.Combine(
                    Environment.GetFolderPath(StartMenuFolder),
                    "Programs",
                    folderpathInStartmenu
                    );

            // The recursive delete removes the folder with all its shortcuts and subfolders; a
            // missing folder throws.
            Directory.Delete(
                target,
                true);
        }

        public void CreateLink(
            string shortcutPath,
            string shortcutName,
            string exePath,
            string description = null,
            string iconPath = null,
            string args = null)
        {
            // The file name is shortcutName plus ".lnk", which is how the Get and Delete methods
            // find it again.
            var lnkPath = Path.Combine(shortcutPath, shortcutName + ".lnk");

            // Fields are set on the in-memory link first; nothing touches the disk until Save.
            var link = new ShellLinkNative() as IShellLink;
            link.SetDescription(description);
            link.SetPath(exePath);

            // Icon index 0 takes the first icon in the given file.
            if (iconPath != null)
            {
                link.SetIconLocation(iconPath, 0);
            }

            if (args != null)
            {
                link.SetArguments(args);
            }

            (link as global::System.Runtime.InteropServices.ComTypes.IPersistFile).Save(lnkPath, false);
        }
        #endregion Public Methods and Operators

        #region Methods

        internal IShellLink GetIShellLink(string shortcutLocation)
        {
            // Load reads an existing .lnk file into a new link object so its fields can be
            // queried.
            var lnk = new ShellLinkNative() as IShellLink;
            (lnk as global::System.Runtime.InteropServices.ComTypes.IPersistFile).Load(shortcutLocation, 0);
            return lnk;
        }

        public string GetIShellLinkDescription(string shortcutLocation)
        {
            var lnk = GetIShellLink(shortcutLocation);

            // The buffer holds MAX_PATH (260) characters, and its capacity is passed as the limit,
            // so the native call never writes past it.
            var sb = new StringBuilder(MAX_PATH);
            lnk.GetDescription(sb, sb.Capacity);

            return sb.ToString();
        }


        /// <summary>
        /// For a ComImport interface, methods are called by their position in the native table. The
        /// declaration order here must therefore stay as it is, even for members not called in this
        /// class.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        internal interface IShellLink
        {
            void GetPath(
                [Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile,
                int cchMaxPath,
                out IntPtr pfd,
                int fFlags);

            void GetIDList(out IntPtr ppidl);

            void SetIDList(IntPtr pidl);

            void GetDescription(
                [Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName,
                int cchMaxName);

            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

            void GetWorkingDirectory(
                [Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir,
                int cchMaxPath);

            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

            void GetArguments(
                [Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs,
                int cchMaxPath);

            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

            void GetHotkey(out short pwHotkey);

            void SetHotkey(short wHotkey);

            void GetShowCmd(out int piShowCmd);

            void SetShowCmd(int iShowCmd);

            void GetIconLocation(
                [Out] [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath,
                int cchIconPath,
                out int piIcon);

            void SetIconLocation(
                [MarshalAs(UnmanagedType.LPWStr)] string pszIconPath,
                int iIcon);

            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);

            void Resolve(IntPtr hwnd, int fFlags);

            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
        #endregion Methods
        private Environment.SpecialFolder DesktopFolder
        {
            get
            {
                // The default branch runs only for values outside the enum, such as (Level)5, and
                // falls back to the per-user desktop.
                switch (this.level)
                {
                    case Level.User:
                        return Environment.SpecialFolder.Desktop;
                    case Level.Machine:
                        return Environment.SpecialFolder.CommonDesktopDirectory;
                    default:
                        return Environment.SpecialFolder.Desktop;
                }
            }
        }
        private Environment.SpecialFolder StartMenuFolder
        {
            get
            {
                // The same choice applies to the start menu: Machine gives the all-users start
                // menu, and anything else gives the per-user one.
                switch (this.level)
                {
                    case Level.User:
                        return Environment.SpecialFolder.StartMenu;
                    case Level.Machine:
                        return Environment.SpecialFolder.CommonStartMenu;
                    default:
                        return Environment.SpecialFolder.StartMenu;
                }
            }
        }
        private const int MAX_PATH = 260;
    }
}
