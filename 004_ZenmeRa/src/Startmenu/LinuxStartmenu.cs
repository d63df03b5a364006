/*
 * Creates and removes the per-user desktop entry for the client on Linux. CreateStartmenuEntry
 * writes a .desktop file into ~/.local/share/applications; its Exec line runs the launcher with
 * the client path as argument. It also copies the 512 px icon into ~/.icons. RemoveStartmenuEntry
 * deletes that file, an autostart file of the same name, and the icon.
 */
using System;
using System.IO;

using FendeLia.General.Logging;

using ZenmeRa.Utils;

namespace ZenmeRa.Startmenu;

public class LinuxStartmenu
{
    public static readonly string desktopDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/applications");
    /// <summary>
    /// desktopFileName can be used before its declaration because a const value is fixed at compile
    /// time, not by the order of the static initializers.
    /// </summary>
    public static readonly string desktopFilePath = Path.Combine(desktopDirectory, desktopFileName);
    public const string desktopFileName = "Talrolia.desktop";

    public static readonly string autostartDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config/autostart");
    public static readonly string autostartDesktopFilePath = Path.Combine(autostartDirectory, desktopFileName);

    public static readonly string iconDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".icons");
    public const string iconFileName = "LAB_Icon_512.png";
    public static readonly string lcIconPath = Path.Combine(iconDirectory, iconFileName);

    public static void CreateStartmenuEntry(string lcPath, string launcher)
    {
        // If the applications folder is missing, the folder is not created, and neither the entry
        // nor the icon is written.
        if (!Directory.Exists(desktopDirectory)) { Logger.W($"Won't create startmenu entry, {desktopDirectory} does not exist. Unsupported Linux distribution.", null); return; }

        // Icon gives only a file name, so the desktop environment looks it up on the icon search
        // path, which includes ~/.icons. Exec quotes both paths so that spaces in them survive.
        string desktopContent =
            $"""
            [Desktop Entry]
            Version = 1.5
            Type =          Application
            Name =          Talrolia
            GenericName =   Talrolia
            Comment =       The PRITEZO client for Order Entry, Online Reports, Labexchange and more.
            Comment[de] =   Der PRITEZO-Client für Onlineauftrag, Onlinebefunde, Labexchange und mehr.
            Icon =          {iconFileName}
            Categories =    Office;
            OnlyShowIn =    KDE;GNOME;Unity;XFCE;

            Terminal =      false
            Exec =          "{launcher}" "{lcPath}"
            StartupNotify = true

            """;

        // WriteAllText replaces any entry written earlier.
        File.WriteAllText(desktopFilePath, desktopContent);


        // The icon is copied only if the source PNG exists. CreateDirectory does nothing if the
        // folder already exists, and Copy overwrites an older icon.
        if (File.Exists(Paths.Instance.IconPng512()))
        {
            Directory.CreateDirectory(iconDirectory);
            File.Copy(Paths.Instance.IconPng512(), lcIconPath, true);
        }
    }

    internal static void RemoveStartmenuEntry()
    {
        if (File.Exists(autostartDesktopFilePath))
        {
            File.Delete(autostartDesktopFilePath);
        }

        // File.Delete throws when the folder is absent, so the file is checked first as well.
        if (File.Exists(desktopFilePath))
        {
            File.Delete(desktopFilePath);
        }

        if (File.Exists(lcIconPath))
        {
            File.Delete(lcIconPath);
        }
    }
}
