/*
 * Static accessors over the C2LEnc configuration. They read and write the default signer terminal
 * as a pipe-joined string, read the client certificate serial and the version field, and turn
 * every stored config into a Workplace record.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ZenmeRa.Core;
using ZenmeRa.Gui;
using ZenmeRa.Utils;
using FendeLia.General.Certificates;
using FendeLia.General.Helper;
using FendeLia.General.Logging;
using FendeLia.Windows.Certificates;
using FendeLia.MacOS.Certificates;
using ZenmeRa.Enums;


namespace ZenmeRa.HELPERS;

public class C2LEncHelper
{
    public static (string userId, string terminalType, string terminalPort) GetDefaultSignerTerminal()
    {
        // If Read returns null, the null-conditional chain gives a null string and then a null
        // array, so the method returns all nulls.
        string termStr = C2LEnc.Read()?.DefaultTerminal;
        string[] signerSplit = termStr?.Split('|');
        // At least three fields are required, and any fields after the third are ignored. For
        // example, "u1|Cherry|COM3|x" gives (u1, Cherry, COM3), while "u1|Cherry" gives (null,
        // null, null).
        if (signerSplit != null && signerSplit.Length >= 3)
        {
            return (signerSplit[0], signerSplit[1], signerSplit[2]);
        }

        return (null, null, null);
    }
    
    
    /// <summary>
    /// Joins the fields with '|' in the same order that GetDefaultSignerTerminal splits them.
    /// </summary>
    public static void SetDefaultSignerTerminal(string userId, string terminalType, string terminalPort)
    {
        C2LEnc.SetDefaultTerminal($"{userId}|{terminalType}|{terminalPort}");
    }

    public static string GetClientCertSerial()
    {
        return C2LEnc.Read()?.ClientCertSerial;
    }
    

    public static bool IsVersionEmpty()
    {
        return string.IsNullOrWhiteSpace(C2LEnc.Read()?.LcVersion);
    }

    /// <summary>
    /// Returns all Apids and Lanrs from the enc-config, to be used when validating a clients workplace setup.
    /// </summary>
    ///  <returns>Array of active (valid) client setups</returns>
    public static C2LEnc.Workplace[] GetAllApidsAndLanrs()
    {
        // Each config becomes one Workplace, and its Lanrs are carried over as Assignments.
        return C2LEnc.ReadAll().Select(config => new C2LEnc.Workplace
        {
            Apid = config.Apid,
            DoctorName = config.DoctorName,
            Kennung = config.Kennung,
            Assignments = config.Lanrs
        }).ToArray();
    }
}
