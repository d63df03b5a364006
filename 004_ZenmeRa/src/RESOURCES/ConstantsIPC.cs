/*
 * Holds the fixed names of the IPC events and a resource manager that reads localized strings from
 * resource files in a given directory. The manager loads a single resource set for the chosen
 * culture when it is constructed. Every GetString call reads from that preloaded set and turns
 * escaped \n sequences into real line breaks.
 */
using System;
using System.Globalization;
using System.Resources;

using FendeLia.General.Logging;

namespace ZenmeRa.RESOURCES;

public class ConstantsIPC
{
    public const string CLOSEVENT = "CloseMeEvent";
    public const string CON2LABLOGEVENTNAME = "Con2LabLogEvent";
    public const string TALROLIALOGEVENTNAME = "TalroLiaLogEvent";
    public const string ONLINESTATEEVENTNAME = "OnlineStateEvent";
    public const string REGISTEREVENTNAME = "RegisterEvent";
    public const string UPDATEEVENTNAME = "UpdateEvent";
    public const string AIDEVENTNAME = "AIDEvent";
    public const string TERMINALSELECTIONEVENTNAME = "TerminalSelectionEvent";
    public const string SELECTEDTERMINALEVENTNAME = "TSelectedTerminalEvent";
    public const string LANRSENDEVENTNAME = "LANRSendEvent";
    public const string LANRACCEPTEVENTNAME = "LANRAcceptEvent";
    public const string SIGNERERRORMESSAGEEVENTNAME = "SignerErrorEvent";
    public const string SIGNERERRORNOTIFICATIONEVENTNAME = "SignerErrorNotificationEvent";
    public const string LANRCOMBINESENDEVENTNAME = "LANRCombineSendEvent";
    public const string LANRCOMBINERESULTEVENTNAME = "LANRCombineResultEvent";
    public const string SIGNRETRYSENDEVENTNAME = "SignRetrySendEvent";
    public const string SIGNRETRYRESULTEVENTNAME = "SignRetryResultEvent";
    public const string SIGNCONFIRMSENDEVENTNAME = "SignConfirmSendEvent";
    public const string SIGNCONFIRMRESULTEVENTNAME = "SignConfirmResultEvent";
    public const string WRITEBACKPATHEVENTNAME = "WriteBackPathEvent";
    public const string CONFIGCHANGEDEVENTNAME = "ConfigChangedEvent";
    public const string SENDIDENTIFIEREVENT = "SendIdentifierEvent";
    public const string REGISTERHBASUCCESSEVENT = "RegisterHbaSuccessEvent";
    public const string SIGNSUCCESSEVENT = "SignSuccessEvent";
    public const string HBASELECTIONEVENT = "HbaSelectionEvent";
    public const string HBASELECTIONRESULTEVENT = "HbaSelectionResultEvent";
    public const string HBAUNLOCKPINEVENT = "HbaUnlockPinEvent";
    public const string HBAUNLOCKPINRESULTEVENT = "HbaUnlockPinResult";
    public const string AREYOUCONNECTEDEVENTNAME = "AreYouConnectedEvent";
}

public class PritezoResourceManager : ResourceManager
{
    private readonly CultureInfo? culture = null;
    private readonly ResourceManager? manager;
    private readonly ResourceSet? resourceSet;

    /// <summary>
    /// Override des Ressourcenmanagers zum re-loaden von Lokalisierungsdateien aus dem Resourcen-Verzeichnis.
    /// </summary>
    /// <param name="resourcesDir">Dir mit Resourcedateien</param>
    /// <param name="culture">Zielkultur</param>
    public PritezoResourceManager(string resourcesDir, CultureInfo culture)
    {
        // A file-based manager reads files named resource.<culture>.resources from resourcesDir.
        // The null argument selects the default ResourceSet type.
        this.manager = CreateFileBasedResourceManager("resource", resourcesDir, null);
        this.culture = culture;
        // createIfNotExists and tryParents are both true, so a missing culture file falls back
        // through the parent cultures to the neutral resource.resources. The set is loaded here
        // once and is not reloaded later.
        this.resourceSet = this.manager.GetResourceSet(this.culture, true, true);
    }

    /// <summary>
    /// Looks up fieldName in the preloaded set. An empty or missing value falls through to the
    /// fixed "No specific resource found" text. Any exception is returned as its message text
    /// instead of being thrown.
    /// </summary>
    public override string GetString(string fieldName)
    {
        if (this.manager != null)
        {
            try
            {
                var res = this.resourceSet.GetString(fieldName);
                if (!string.IsNullOrEmpty(res))
                {
                    // A stored literal such as "Line1\nLine2", with a backslash and an n, comes
                    // back with Environment.NewLine between the two lines.
                    res = res.Replace("\\n", Environment.NewLine);
                    return res;
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        return "No specific resource found";
    }
}
