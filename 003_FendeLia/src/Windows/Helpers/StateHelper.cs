/*
 * Finds a name for the computer by trying four sources in turn and returning the first that is not
 * blank: the ClientName environment variable, Environment.MachineName, the DNS host name, and the
 * domain part of the current Windows account name. A blank value is turned into an exception so it
 * takes the same path as a real failure. Each failure is logged at verbose level and the next
 * source is tried. Null comes back only when all four fail.
 */
using System.Dynamic;

namespace FendeLia.Windows.Helpers
{
    public static class StateHelper
    {
        #region Public Methods and Operators

        public static string GetComputerName()
        {
            try
            {
                var computerName = System.Environment.GetEnvironmentVariable("ClientName");
                // ClientName is tried first, so wherever it is set it wins over the local machine
                // name.
                if (string.IsNullOrWhiteSpace(computerName))
                    throw new System.Exception("null or empty");
                return computerName;
            }
            catch(System.Exception ex)
            {
                FendeLia.General.Logging.Logger.V("Cannot use Environment.GetEnvironmentVariable(ClientName) because: " + ex.Message, "GetComputerName");
            }

            try
            {
                var computerName = System.Environment.MachineName;
                if (string.IsNullOrWhiteSpace(computerName))
                    throw new System.Exception("null or empty");
                return computerName;
            }
            catch (System.Exception ex)
            {
                FendeLia.General.Logging.Logger.V("Cannot use Environment.MachineName because: " + ex.Message, "GetComputerName");
            }

            try
            {
                var computerName = System.Net.Dns.GetHostName();
                if (string.IsNullOrWhiteSpace(computerName))
                    throw new System.Exception("null or empty");
                return computerName;
            }
            catch(System.Exception ex)
            {
                FendeLia.General.Logging.Logger.V("Cannot use System.Net.Dns.GetHostName() because: " + ex.Message, "GetComputerName");
            }

            try
            {
                var computerName = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Split('\\')[0];
                if (string.IsNullOrWhiteSpace(computerName))
                    throw new System.Exception("null or empty");
                return computerName;
            }
            catch(System.Exception ex)
            {
                FendeLia.General.Logging.Logger.V("Cannot use System.Security.Principal.WindowsIdentity.GetCurrent().Name because: " + ex.Message, "GetComputerName");
            }

            return null;
        }

        #endregion Public Methods and Operators
    }
}
