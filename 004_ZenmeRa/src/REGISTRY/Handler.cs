/*
 * Manages the current user's registry keys for the application. The constructor opens the settings
 * subkey with write access and creates it first if it is absent. Dispose releases both opened
 * keys. DestroyRegistry deletes the whole company tree under Software.
 */
using System;

using FendeLia.General.Logging;

using Microsoft.Win32;

namespace ZenmeRa.REGISTRY;

public class Handler : IDisposable
{
    public const string REGISTRYUSERDATAFOLDER = @"Software\Pritezo GmbH\TalroLia\Settings";
    public const string REGISTRYCHROMEDATAFOLDER = @"Software\Policies\Google\Chrome\AutoSelectCertificateForUrls";

    public const string REGISTRYHOMEPATH = @"Software\Pritezo GmbH\TalroLia";
    /// <summary>
    /// Field initializers run before the constructor body, so this key stays null on a first run.
    /// That holds even though creating the settings subkey also creates this parent key.
    /// </summary>
    private readonly RegistryKey? homeKey = Registry.CurrentUser.OpenSubKey(REGISTRYHOMEPATH, true);

    private readonly RegistryKey? usersKey = Registry.CurrentUser.OpenSubKey(REGISTRYUSERDATAFOLDER, true);

    public Handler()
    {
        if (usersKey is null)
        {
            Registry.CurrentUser.CreateSubKey(REGISTRYUSERDATAFOLDER).Dispose();
            usersKey = Registry.CurrentUser.OpenSubKey(REGISTRYUSERDATAFOLDER, true);
        }
    }

    public void Dispose()
    {
        usersKey?.Dispose();
        homeKey?.Dispose();
    }

    public void DestroyRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\", true);

            using RegistryKey? companyKey = key?.OpenSubKey("Pritezo GmbH");
            if (companyKey is not null)
            {
                // DeleteSubKeyTree removes the company key along with every subkey and value. Any
                // failure, such as missing access rights, is only logged as a warning.
                key.DeleteSubKeyTree("Pritezo GmbH");
            }
        }
        catch (Exception e)
        {
            Logger.W($"Failed to remove registry keys {e.Message}", nameof(DestroyRegistry));
        }
    }
}
