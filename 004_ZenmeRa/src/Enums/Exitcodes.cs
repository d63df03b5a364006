using ZenmeRa.Utils;

namespace ZenmeRa.Enums
{
    /// <summary>
    /// Process termination exitcodes
    /// </summary>
    public class Exitcodes
    {

        /// <summary>
        /// Exitcodes Con2Lab
        /// </summary>
        public enum C2l
        {
            /// <summary>
            /// Stopped gracefully
            /// </summary>
            StoppedGracefully = 0,

            /// <summary>
            /// Registration parameters invalid
            /// </summary>
            RegistrationParametersInvalid = 1,

            /// <summary>
            /// Invalid startup mode
            /// </summary>
            InvalidStartupMode = 2,

            /// <summary>
            /// No startup mode specified
            /// </summary>
            NoStartupMode = 3,

            /// <summary>
            /// No parameters specified
            /// </summary>
            NoParameters = 4,

            /// <summary>
            /// Unhandled exceptions
            /// </summary>
            UnhandledException = 5,

            /// <summary>
            /// Invalid config file exception
            /// </summary>
            ConfigError = 6,

            /// <summary>
            /// Registration failed for an unknown reason
            /// </summary>
            RegistrationFailed= 7,

            /// <summary>
            /// Fetching the connection's properties failed
            /// </summary>
            ConnectionPropertiesFailed= 8,

            /// <summary>
            /// Multiclient logged out
            /// </summary>
            MulticlientSignout = 9,

            /// <summary>
            /// Already running
            /// </summary>
            AlreadyRunning = 10,

            /// <summary>
            /// Required finisher component for chosen workplace is missing
            /// </summary>
            RequiredComponentMissing = 11,
            
            /// <summary>
            /// Required service change to start/stop background service
            /// </summary>
            ServiceConfigChange = 12,
        }
    }
}
