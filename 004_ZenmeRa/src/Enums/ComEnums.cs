using ProtoBuf;

namespace ZenmeRa.Enums
{
    /// <summary>
    /// Protobuf-contracted enums shared between components; the member numbers are the wire values,
    /// so existing ones must not be renumbered or reused.
    /// </summary>
    public class ComEnums
    {

        /// <summary>
        /// Answertypes from OA-Module (to flag the response)
        /// </summary>
        [ProtoContract]
        public enum OAAnswerTypeEnum
        {

            /// <summary>
            /// LDT Answer - acknowledgement from OA/KV that an LDT has been accepted by Laborcomputer
            /// </summary>
            [ProtoMember(1)]
            LDT,

            /// <summary>
            /// GDT Answer - direct response for requests from client
            /// </summary>
            [ProtoMember(2)]
            GDT,

            /// <summary>
            /// Answer for PDF Printroute
            /// </summary>
            [ProtoMember(3)]
            PDF,

            /// <summary>
            /// Wrote a clientside log to file
            /// </summary>
            [ProtoMember(4)]
            ClientLog,
        }

        /// <summary>
        /// Extra Data for PDF streams
        /// </summary>
        [ProtoContract]
        public enum MimeType
        {
            /// <summary>
            /// Wire value 1; keeping the numbering stable keeps old and new builds compatible.
            /// </summary>
            [ProtoMember(1)]
            PDF_A,
            
            [ProtoMember(2)]
            TEXT_PLAIN,

            [ProtoMember(3)]
            TEXT_PLAIN_UTF8
        }

        /// <summary>
        /// Compression type when sending client logfile
        /// </summary>
        [ProtoContract]
        public enum CompressionAlgorithm
        {
            /// <summary>
            /// File is uncompressed
            /// </summary>
            [ProtoMember(1)]
            None,
            /// <summary>
            /// File is compressed with GZip
            /// </summary>
            [ProtoMember(2)]
            GZip
        }


        /// <summary>
        /// Marks whether client info was sent on schedule or outside it.
        /// </summary>
        [ProtoContract]
        public enum ClientInfoType
        {
            [ProtoMember(1)]
            Regular,
            [ProtoMember(2)]
            Unscheduled
        }

        /// <summary>
        /// Identifies which process sent or should receive a message.
        /// </summary>
        [ProtoContract]
        public enum LcComponent
        {
            /// <summary>
            /// Underlying communications layer between GUI and Finisher(s)
            /// </summary>
            [ProtoMember(1)]
            Con2Lab,
            /// <summary>
            /// The main GUI application
            /// </summary>
            [ProtoMember(2)]
            LcGui,
            /// <summary>
            /// Dedicated self-update component
            /// </summary>
            [ProtoMember(3)]
            LcInstaller,
            /// <summary>
            /// GDT and OA interface finisher
            /// </summary>
            [ProtoMember(4)]
            Gdt2Oa,
            /// <summary>
            /// LDT, HL7 and PDF interface finisher
            /// </summary>
            [ProtoMember(5)]
            LabExchange,
            /// <summary>
            /// Signer websocket process
            /// </summary>
            [ProtoMember(6)]
            WsServer
        }

        /// <summary>
        /// Workplace kind; Multiclient matches the Multiclient feature flag.
        /// </summary>
        [ProtoContract]
        public enum WorkplaceType
        {
            [ProtoMember(1)]
            Ordinary,
            [ProtoMember(2)]
            Multiclient,
            [ProtoMember(3)]
            Service
        }

        /// <summary>
        /// Device approval states; DuplicateDeviceIdError is an error state rather than a step in
        /// approval.
        /// </summary>
        [ProtoContract]
        public enum DeviceIdStatus
        {
            [ProtoMember(1)]
            NotEnforced,
            [ProtoMember(2)]
            PendingApproval,
            [ProtoMember(3)]
            Approved,
            [ProtoMember(4)]
            Revoked,
            [ProtoMember(5)]
            DuplicateDeviceIdError
        }

        /// <summary>
        /// SignedIn is listed after Connected, so its wire value is higher.
        /// </summary>
        [ProtoContract]
        public enum OnlineStatus
        {
            [ProtoMember(1)]
            Connected,
            [ProtoMember(2)]
            SignedIn
        }

        /// <summary>
        /// Feature flags; new features take the next unused member number.
        /// </summary>
        [ProtoContract]
        public enum FeatureEnum
        {
            [ProtoMember(1)]
            DigitaleSignatur,
            [ProtoMember(2)]
            ClientZertifikat,
            [ProtoMember(3)]
            SmartcardPatientReader,
            [ProtoMember(4)]
            LabexchangeGui,
            [ProtoMember(5)]
            Multiclient
        }

        /// <summary>
        /// Outcome of submitting a certificate request; ReadyToCollect was added last, so it
        /// carries member 7.
        /// </summary>
        [ProtoContract]
        public enum ClientCertRequestResult
        {
            [ProtoMember(1)]
            Received,
            [ProtoMember(2)]
            AutoConfirmed,
            [ProtoMember(3)]
            InvalidCredentials,
            [ProtoMember(4)]
            InvalidCsr,
            [ProtoMember(5)]
            BadRequest,
            [ProtoMember(6)]
            GeneralError,
            [ProtoMember(7)]
            ReadyToCollect,
        }

        /// <summary>
        /// Outcome of collecting an issued certificate.
        /// </summary>
        [ProtoContract]
        public enum ClientCertCollectResult
        {
            [ProtoMember(1)]
            Denied,
            [ProtoMember(2)]
            ConfirmationPending,
            [ProtoMember(3)]
            Accepted,
            [ProtoMember(4)]
            AlreadyIssued,
            [ProtoMember(5)]
            BadRequest,
            [ProtoMember(6)]
            GeneralError,
        }
    }
}
