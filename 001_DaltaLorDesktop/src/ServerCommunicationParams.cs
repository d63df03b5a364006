/*
 * Holds one process-wide mutable static string, null until some code assigns it.
 */
namespace DaltaLor.Desktop {
    static class ServerCommunicationParams {
        public static string UserSuppliedClientCertificateSerial;
    }
}
