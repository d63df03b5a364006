/*
 * Defines the protobuf message contracts exchanged between the web service and the client, plus an
 * AutoMapper bridge to the legacy message classes. An LCByteMessage envelope carries its payload
 * in one of several nullable fields. The request bases LcServerRequest and LcClientRequest use
 * ProtoInclude, so a field typed as a base can hold any registered subclass. Incoming legacy bytes
 * go through FromLegacyMessage, which deserializes the legacy envelope and maps its filled payload
 * into these classes. Outgoing envelopes go through ToLegacyMessage. Both share one mapper
 * configuration, built lazily and cached in static fields.
 */
using AutoMapper;
using FendeLia.General.Logging;
using ZenmeRa.Enums;
using ZenmeRa.Models;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static ZenmeRa.Enums.ComEnums;

namespace ZenmeRa.Dto
{
	/// <summary>
	/// Contains Classes to communicate with Talrolia-WebService and Talrolia-Client.
	/// The Classes are protobuf-compatible.
	/// The legacy classes can be mapped from and to these classes with LegacyClassesMapper.
	/// </summary>
	public class ComClasses
	{


		/// <summary>
		/// Cached on first access through the two properties below and reused for the rest of the
		/// process, so the maps are registered only once.
		/// </summary>
		private static MapperConfiguration legacyClassesMapperConfig;
		private static IMapper legacyClassesMapper;
		public static MapperConfiguration LegacyClassesMapperConfig
		{
			get
			{
				// The null-coalescing assignment builds the configuration only while the field is
				// still null; later calls return the same instance. Each map is one-directional,
				// so a type pair that is needed both ways is registered twice.
				legacyClassesMapperConfig = legacyClassesMapperConfig ?? new MapperConfiguration(cfg =>
				{
					// New-to-legacy maps, used when ToLegacyMessage converts an outgoing envelope;
					// AutoMapper needs maps for the nested payload types as well as for the
					// envelope itself.
					cfg.CreateMap<ComClasses.LCByteMessage, LegacyComClasses.LCByteMessage>();
					cfg.CreateMap<ComClasses.LcServerCommand, LegacyComClasses.LCSERVERcommand>();
					cfg.CreateMap<ComClasses.OAAnswer, LegacyComClasses.OAAnswer>();
					cfg.CreateMap<ComClasses.ServerCertificate, LegacyComClasses.ServerCertificate>();

					// Legacy-to-new maps, used by FromLegacyMessage; the legacy client command is
					// mapped to the concrete LcClientCommand subclass.
					cfg.CreateMap<LegacyComClasses.LCByteMessage, ComClasses.LCByteMessage>();
					cfg.CreateMap<LegacyComClasses.CLIENTcommand, ComClasses.LcClientCommand>()
					;
					cfg.CreateMap<LegacyComClasses.OAAnswer, ComClasses.OAAnswer>();
					cfg.CreateMap<LegacyComClasses.ServerCertificate, ComClasses.ServerCertificate>();
				});

				return legacyClassesMapperConfig;
			}
		}

		public static IMapper LegacyClassesMapper
		{
			get
			{
				// Built from the cached configuration on first use, so both properties stay tied
				// to the same set of maps.
				legacyClassesMapper = legacyClassesMapper ?? LegacyClassesMapperConfig.CreateMapper();

				return legacyClassesMapper;
			}
		}

		/// <summary>
		/// Supports old Classes from the legacy dll.
		/// RequestObject can be either LcClientCommand or OAAnswer. Both are subclass of LcClientRequest.
		/// Legacy does not have ComClasses.LcClientRequest.
		/// </summary>
		/// <param name="protoMessage"></param>
		/// <returns>null if message contains neither client command nor oaAnswer, else LcClientRequest containing LcClientCommand or OAAnswer</returns>
		public static LcClientRequest FromLegacyMessage(byte[] protoMessage)
		{
			// Stays null when the legacy envelope carries neither payload, which is the null
			// result callers must handle.
			LcClientRequest requestObject = null;

			// The whole byte array is read as one legacy envelope; a null array already throws in
			// the MemoryStream constructor.
			var message = Serializer.Deserialize<LegacyComClasses.LCByteMessage>(new MemoryStream(protoMessage));

			// The client command is checked first, so when an envelope carries both payloads the
			// OA answer is ignored.
			if (message.clientCommand != null)
			{
				// Map<LcClientCommand> uses the CLIENTcommand-to-LcClientCommand map registered
				// above; the result is returned through the LcClientRequest base type.
				requestObject = LegacyClassesMapper.Map<LcClientCommand>(message.clientCommand);
			}
			else if (message.oaAnswer != null)
			{
				requestObject = LegacyClassesMapper.Map<OAAnswer>(message.oaAnswer);
			}

			return requestObject;
		}

		public static LegacyComClasses.LCByteMessage ToLegacyMessage(LCByteMessage message)
		{
			// Depends on the LCByteMessage map and on the maps for the nested payload types in the
			// configuration above.
			return LegacyClassesMapper.Map<LegacyComClasses.LCByteMessage>(message);
		}


		/// <summary>
		/// The envelope sent over the wire; the receiver finds out what kind of message it got by
		/// checking which field is non-null. Each member is identified by its tag number, so tags
		/// must not change.
		/// </summary>
		[ProtoContract]
		public class LCByteMessage
		{
			[ProtoMember(1)]
			public LcServerCommand lcCommand = null;
			[ProtoMember(2)]
			public OAAnswer oaAnswer = null;
			[ProtoMember(3)]
			public LcClientRequest clientCommand = null;
			[ProtoMember(5)]
			public ServerCertificate serverCertificate = null;
		}

		/// <summary>
		/// The ProtoInclude numbers tell protobuf-net which subclass was written. A value typed
		/// LcServerRequest therefore round-trips as LcServerCommand or ServerCertificate. These
		/// numbers must stay stable and must not clash with the base class's own member tags.
		/// </summary>
		[ProtoContract]
		[ProtoInclude(1001, typeof(LcServerCommand))]
		[ProtoInclude(1002, typeof(ServerCertificate))]
		public class LcServerRequest
		{
			/// <summary>
			/// Set through the subclass constructors that take a command name and shared by every
			/// server request subclass.
			/// </summary>
			[ProtoMember(1)]
			public string baseCommand { get; set; }
		}

		/// <summary>
		/// Client-side counterpart with three registered subclasses; since
		/// LCByteMessage.clientCommand is typed as this base, it can carry a command, an OA answer
		/// or a batch of log messages.
		/// </summary>
		[ProtoContract]
		[ProtoInclude(1001, typeof(LcClientCommand))]
		[ProtoInclude(1002, typeof(OAAnswer))]
		[ProtoInclude(1003, typeof(LogMessages))]
		public class LcClientRequest
		{
			[ProtoMember(1)]
			public string baseCommand { get; set; }
		}

		/// <summary>
		/// Server-to-client command; each field is optional on the wire and is read according to
		/// the command.
		/// </summary>
		[ProtoContract]
		public class LcServerCommand : LcServerRequest
		{
			[ProtoMember(2)]
			public string arztname;
			[ProtoMember(3)]
			public int aid;
			[ProtoMember(4)]
			public int apid;
			[ProtoMember(5)]
			public string salt;
			[ProtoMember(6)]
			public string scheindefaultprinter;
			[ProtoMember(7)]
			public string barcodedefaultprinter;
			[ProtoMember(8)]
			public PrintFile printfile;
			[ProtoMember(9)]
			public OAAnswerFile oaanswerfile;
			[ProtoMember(10)]
			public Config config;
			[ProtoMember(11)]
			public Message message;
			[ProtoMember(12)]
			public List<ScheinDrucker> scheindruckerliste;
			[ProtoMember(13)]
			public string servertime;
			[ProtoMember(14)]
			public string clientoverride;
			[ProtoMember(15)]
			public RequestDigitalSignature digitalsignature;
			[ProtoMember(16)]
			public List<ComEnums.FeatureEnum> features;
			[ProtoMember(17)]
			public int upid;
			[ProtoMember(18)]
			public string version;
			[ProtoMember(19)]
			public string release_note;
			[ProtoMember(20)]
			public string updateURL;
			[ProtoMember(21)]
			public ConfigFile configfile;
			[ProtoMember(23)]
			public string x509base64;
			[ProtoMember(24)]
			public string lanrRequestedCert;
			[ProtoMember(25)]
			public int lid;
			[ProtoMember(26)]
			public string displayMessage;
			[ProtoMember(27)]
			public Colorscheme colorscheme;
			[ProtoMember(28)]
			public Byte[] updatePackageBytes;
			[ProtoMember(29)]
			public ClientCertRequestResult requestResult;
			[ProtoMember(30)]
			public ClientCertCollectResult collectResult;
			[ProtoMember(31)]
			public DoctornameAndLanr[] lanrs;
			[ProtoMember(32)]
			public QesRequest qesRequest;
			[ProtoMember(33)]
			public SaveQesSignaturesResponse saveQesSignaturesResponse;
			/// <summary>
			/// Nullable, so a null value is left out of the message and the receiver can tell it is
			/// absent. With the plain int fields, protobuf-net skips zero by default, so zero and
			/// unset read back the same.
			/// </summary>
			[ProtoMember(34)]
			public int? cid;
			[ProtoMember(35)]
			public Dictionary<string, string> preferences;
			[ProtoMember(36)]
			public EncUpdateRequest encUpdateRequest;
			[ProtoMember(37)]
			public DeviceIdStatus? deviceIdStatus;
			[ProtoMember(38)]
			public List<PrintFile> printfiles;


			/// <summary>
			/// Parameterless constructor that protobuf-net and AutoMapper use to create instances
			/// before filling the fields.
			/// </summary>
			public LcServerCommand()
			{
			}

			/// <summary>
			/// Sets the inherited command name.
			/// </summary>
			public LcServerCommand(string baseCommand)
			{
				this.baseCommand = baseCommand;
			}
		}

		/// <summary>
		/// Carries a certificate as base64 PFX data with its password; registered on
		/// LcServerRequest under include number 1002.
		/// </summary>
		[ProtoContract]
		public class ServerCertificate : LcServerRequest
		{
			[ProtoMember(2)]
			public string base64Pfx;
			[ProtoMember(3)]
			public string pfxPassword;

			public ServerCertificate()
			{
			}

			public ServerCertificate(string baseCommand)
			{
				this.baseCommand = baseCommand;
			}
		}

		[ProtoContract]
		public class OAAnswer : LcClientRequest
		{
			[ProtoMember(2)]
			public OAAnswerTypeEnum answerType;
			[ProtoMember(3)]
			public WriteBack writeBack;
			[ProtoMember(4)]
			public string requestID;
			[ProtoMember(5)]
			public string logText;
			[ProtoMember(6)]
			public OaanswerTriggerVar[] triggerVarSettings;
			[ProtoMember(7)]
			public string trigger;
			[ProtoMember(8)]
			public string customFilepath;

			/// <summary>
			/// Presets the command name so each new answer carries it; during deserialization a
			/// value on the wire replaces this default.
			/// </summary>
			public OAAnswer()
			{
				baseCommand = "oaanswer";
			}
		}

		/// <summary>
		/// Client-to-server command, registered on LcClientRequest under include number 1001; it
		/// bundles login, printer, signature, registration and device data.
		/// </summary>
		[ProtoContract]
		public class LcClientCommand : LcClientRequest
		{
			[ProtoMember(2)]
			public string kennung;
			[ProtoMember(3)]
			public string passwd;
			[ProtoMember(4)]
			public string apid;
			[ProtoMember(5)]
			public string salt;
			[ProtoMember(6)]
			public string clientVersion;
			[ProtoMember(7)]
			public string scheinDefaultPrinter;
			[ProtoMember(8)]
			public string barcodeDefaultPrinter;
			[ProtoMember(9)]
			public Message message;
			[ProtoMember(10)]
			public PrintFile printFile;
			[ProtoMember(11)]
			public ConfigFile configFile;
			[ProtoMember(12)]
			public List<ScheinDrucker> scheinDruckerListe;
			[ProtoMember(13)]
			public ResponseDigitalSignature digitalSignatures;
			[ProtoMember(14)]
			public string x509base64;
			[ProtoMember(15)]
			public int upid;
			[ProtoMember(16)]
			public string version;
			[ProtoMember(17)]
			public string releaseNote;
			[ProtoMember(18)]
			public string updateUrl;
			[ProtoMember(19)]
			public string confirmedLANR;
			[ProtoMember(20)]
			public string alias;
			[ProtoMember(21)]
			public string hostUsername;
			[ProtoMember(22)]
			public string availablePrinters;
			[ProtoMember(23)]
			public string clientOs;
			[ProtoMember(24)]
			public string plainPasswdBase64;
			[ProtoMember(25)]
			public string deviceName;
			[ProtoMember(26)]
			public string deviceId;
			[ProtoMember(27)]
			public string signedChallenge;
			[ProtoMember(28)]
			public QesResponse qesResponse;
			[ProtoMember(29)]
			public RegistrationData registrationData;
			[ProtoMember(30)]
			public ClientInfos clientInfos;
			[ProtoMember(31)]
			public DeviceIdData deviceIdData;
			[ProtoMember(32)]
			public List<PrintFile> printFiles;

			public LcClientCommand()
			{
			}

			public LcClientCommand(string baseCommand)
			{
				this.baseCommand = baseCommand;
			}
		}

		/// <summary>
		/// A batch of client log entries under include number 1003; it has no legacy map, so
		/// FromLegacyMessage never produces it.
		/// </summary>
		[ProtoContract]
		public class LogMessages : LcClientRequest
		{
			[ProtoMember(2)]
			public LogMessage[] Logs;
		}

		[ProtoContract]
		public class Message
		{
			[ProtoMember(1)]
			public string inhalt;
			[ProtoMember(2)]
			public string typ;
		}

		/// <summary>
		/// One file to print; used singly in printfile and as a list in printfiles.
		/// </summary>
		[ProtoContract]
		public class PrintFile
		{
			[ProtoMember(1)]
			public int stoid;
			[ProtoMember(2)]
			public string inhalt;
			[ProtoMember(3)]
			public string dateiname;
			[ProtoMember(4)]
			public string typ;
			[ProtoMember(5)]
			public string printername;
			[ProtoMember(6)]
			public string serveroverride;
		}

		/// <summary>
		/// Like PrintFile, plus an aufid field.
		/// </summary>
		[ProtoContract]
		public class OAAnswerFile
		{
			[ProtoMember(1)]
			public int stoid;
			[ProtoMember(2)]
			public int aufid;
			[ProtoMember(3)]
			public string inhalt;
			[ProtoMember(4)]
			public string dateiname;
			[ProtoMember(5)]
			public string typ;
		}

		/// <summary>
		/// The contents field holds the file content as a list of strings.
		/// </summary>
		[ProtoContract]
		public class ConfigFile
		{
			[ProtoMember(1)]
			public string filename;
			[ProtoMember(2)]
			public List<string> contents;
			[ProtoMember(3)]
			public string servicename;
			[ProtoMember(4)]
			public int aid;
			[ProtoMember(5)]
			public int cpushnotifyid;
			[ProtoMember(6)]
			public string updatedatum;
		}

		[ProtoContract]
		public class ScheinDrucker
		{
			[ProtoMember(1)]
			public int id;
			[ProtoMember(2)]
			public string printernameschein;
			[ProtoMember(3)]
			public string schein;
			[ProtoMember(4)]
			public string kassa;
		}

		/// <summary>
		/// Tags 37, 38 and 43 are declared among lower tags. Moving a declaration has no effect on
		/// the wire format, but renumbering a tag breaks the exchange with peers that use the old
		/// number.
		/// </summary>
		[ProtoContract]
		public class Config
		{
			[ProtoMember(1)]
			public string configfile;
			[ProtoMember(2)]
			public string flexfelderback;
			[ProtoMember(3)]
			public string oabackgdt;
			[ProtoMember(4)]
			public string oabackldt;
			[ProtoMember(5)]
			public string config;
			[ProtoMember(6)]
			public string datumformat;
			[ProtoMember(7)]
			public string defaultvalue;
			[ProtoMember(8)]
			public string keymapping;
			[ProtoMember(9)]
			public string valuemapping;
			[ProtoMember(10)]
			public string valuemod;
			[ProtoMember(11)]
			public string oabackpdf;
			[ProtoMember(12)]
			public string launcher_path;
			[ProtoMember(13)]
			public string launcher_pattern;
			[ProtoMember(14)]
			public string le_la_folder;
			[ProtoMember(15)]
			public string le_lg_folder;
			[ProtoMember(16)]
			public string le_so_folder;
			[ProtoMember(17)]
			public string le_pdf_la_folder;
			[ProtoMember(18)]
			public string le_pdf_lg_folder;
			[ProtoMember(37)]
			public string le_hl7_la_folder;
			[ProtoMember(38)]
			public string le_hl7_lg_folder;
			[ProtoMember(19)]
			public string le_autosync_interval;
			[ProtoMember(20)]
			public bool le_use_ldt_standard;
			[ProtoMember(21)]
			public bool le_create_desktop_icon;
			[ProtoMember(22)]
			public bool le_append_file;
			[ProtoMember(23)]
			public string le_ldt_la_filename;
			[ProtoMember(24)]
			public string le_ldt_lg_filename;
			[ProtoMember(25)]
			public string le_ldt_targetencoding;
			[ProtoMember(43)]
			public int le_exist_strategy;
			[ProtoMember(26)]
			public string valuecreator;
			[ProtoMember(27)]
			public int launcher_import_timeout;
			[ProtoMember(28)]
			public int launcher_max_busy_timeout;
			[ProtoMember(29)]
			public string obconfig;
			[ProtoMember(30)]
			public string le_postexec_path;
			[ProtoMember(31)]
			public string le_pdfprint_printername;
			[ProtoMember(32)]
			public string le_serverurl;
			[ProtoMember(33)]
			public string le_textprotocol_path;
			[ProtoMember(34)]
			public bool le_confirm_download;
			[ProtoMember(35)]
			public string le_localarchive_path;
			/// <summary>
			/// Nullable, so a missing value stays distinguishable from zero days.
			/// </summary>
			[ProtoMember(36)]
			public int? le_localarchive_duration_days;
			[ProtoMember(39)]
			public string access_token;
			[ProtoMember(40)]
			public string profile;
			[ProtoMember(41)]
			public ServiceConfig[] service_configs;
			[ProtoMember(42)]
			public string certconfig;
			[ProtoMember(44)]
			public string settings_jsonb;
		}

		/// <summary>
		/// A typed wrapper whose type string is sent alongside two optional, more specific config
		/// objects.
		/// </summary>
		[ProtoContract]
		public class ServiceConfig
		{
			[ProtoMember(1)]
			public string type;
			[ProtoMember(2)]
			public LabexchangeConfig labexchangeConfig;
			[ProtoMember(3)]
			public OaanswerServiceConfig oaanswerConfig;
		}

		[ProtoContract]
		public class LabexchangeConfig
		{
			[ProtoMember(1)]
			public int aid;
			[ProtoMember(2)]
			public string accessToken;
			[ProtoMember(3)]
			public string serverUrl;
			[ProtoMember(4)]
			public string laLdtDir;
			[ProtoMember(5)]
			public string lgLdtDir;
			[ProtoMember(6)]
			public string soDir;
			[ProtoMember(7)]
			public string laPdfDir;
			[ProtoMember(8)]
			public string lgPdfDir;
			[ProtoMember(9)]
			public bool autoMode;
			[ProtoMember(10)]
			public int? autosyncInterval;
			[ProtoMember(11)]
			public bool useLdtStandard;
			[ProtoMember(12)]
			public bool appendMode;
			[ProtoMember(13)]
			public bool createDesktopIcon;
			[ProtoMember(14)]
			public string postexecScript;
			[ProtoMember(15)]
			public string pdfPrintPrinterName;
			[ProtoMember(16)]
			public string textprotocolPath;
			[ProtoMember(17)]
			public bool confirmDownload;
			[ProtoMember(18)]
			public string localarchivePath;
			[ProtoMember(19)]
			public int? localarchiveDurationDays;
			[ProtoMember(20)]
			public string laHl7Dir;
			[ProtoMember(21)]
			public string lgHl7Dir;
			[ProtoMember(22)]
			public int existStrategy;
		}

		/// <summary>
		/// All ids are nullable, so each one can be left out of the message on its own.
		/// </summary>
		[ProtoContract]
		public class OaanswerServiceConfig
		{
			[ProtoMember(1)]
			public int? aid;
			[ProtoMember(2)]
			public int? actingAid;
			[ProtoMember(3)]
			public int? printingAid;
			[ProtoMember(4)]
			public string exportPath;
		}

		/// <summary>
		/// Documents to be signed, keyed by a string identifier.
		/// </summary>
		[ProtoContract()]
		public class QesRequest
		{
			[ProtoMember(1)]
			public Dictionary<string, QesDocumentInfo> signatureRequests;
		}

		/// <summary>
		/// Successful signatures are returned in a keyed map; failures are returned only as a list
		/// of strings.
		/// </summary>
		[ProtoContract()]
		public class QesResponse
		{
			[ProtoMember(1)]
			public Dictionary<string, QesDocumentInfo> successfulSignatures;
			[ProtoMember(2)]
			public List<string> failedSignatures;
		}

		[ProtoContract()]
		public class QesDocumentInfo
		{
			[ProtoMember(1)]
			public string name;
			[ProtoMember(2)]
			public MimeType type;
			[ProtoMember(3)]
			public byte[] data;
			[ProtoMember(4)]
			public CompressionAlgorithm compressionAlgorithm;
			[ProtoMember(5)]
			public Order auftrag;
		}

		/// <summary>
		/// Carries both an overall success flag with error text and a per-entry status keyed by
		/// integer.
		/// </summary>
		[ProtoContract()]
		public class SaveQesSignaturesResponse
		{
			[ProtoMember(1)]
			public bool success;
			[ProtoMember(2)]
			public string error;
			[ProtoMember(3)]
			public Dictionary<int, QesSignatureStatus> signatureStates;
		}

		[ProtoContract()]
		public class QesSignatureStatus
		{
			[ProtoMember(1)]
			public bool success;
			[ProtoMember(2)]
			public string error;
		}

		[ProtoContract()]
		public class RequestDigitalSignature
		{
			/// <summary>
			/// Der öff. QEs-Schlüssel.
			/// </summary>
			[ProtoMember(1)]
			public string x509QesCertBase64;
			/// <summary>
			/// Hashwerte.
			/// </summary>
			[ProtoMember(2)]
			public Dictionary<int, string> hashesToBeDigitallySigned;
		}

		/// <summary>
		/// Sent back with the signatures; each signature is keyed by the same integer used in
		/// RequestDigitalSignature.hashesToBeDigitallySigned.
		/// </summary>
		[ProtoContract()]
		public class ResponseDigitalSignature
		{
			[ProtoMember(1)]
			public string x509QesCertFingerprint;
			/// <summary>
			/// Hashwert, DigitalSignature.
			/// </summary>
			[ProtoMember(2)]
			public Dictionary<int, string> digitalSignatures;
			/// <summary>
			/// CardType.
			/// </summary>
			[ProtoMember(3)]
			public ZenmeRa.Enums.SignerEnums.CardType cardType;
		}

		/// <summary>
		/// Fields are declared in alphabetical order while their tags run 1 to 13 in another order;
		/// only the tags decide the wire layout.
		/// </summary>
		[ProtoContract]
		public class WriteBack
		{
			[ProtoMember(11)]
			public string aid;
			[ProtoMember(7)]
			public string aisNr;
			[ProtoMember(12)]
			public string apid;
			[ProtoMember(10)]
			public string bsNrBez;
			[ProtoMember(9)]
			public string dateiFormat;
			[ProtoMember(13)]
			public Dictionary<string, string> flexFelder;
			[ProtoMember(6)]
			public string gebDat;
			[ProtoMember(1)]
			public string id;
			[ProtoMember(2)]
			public string key;
			[ProtoMember(5)]
			public string name;
			[ProtoMember(8)]
			public string scheinAis;
			[ProtoMember(3)]
			public string url;
			[ProtoMember(4)]
			public string vorname;
		}

		[ProtoContract]
		public class OaanswerTriggerVar
		{
			/// <summary>
			/// The id, name, lid and value fields use compact one-line declarations; their tags are
			/// 1 to 4.
			/// </summary>
			[ProtoMember(1)] public int id;
			[ProtoMember(2)] public string name;
			[ProtoMember(3)] public int lid;
			[ProtoMember(4)] public string value;
			[ProtoMember(5)]
			public string[] triggerInclusive;
			[ProtoMember(6)]
			public string[] triggerExclusive;
			[ProtoMember(7)]
			public bool omitLine;

			/// <summary>
			/// Write-only and not a ProtoMember, so it is never serialized; assigning a
			/// comma-separated string replaces the whole triggerInclusive array.
			/// </summary>
			public string TriggerInclString
			{
				set
				{
					triggerInclusive = SplitTriggerEntries(value);
				}
			}
			/// <summary>
			/// Same as TriggerInclString, but fills triggerExclusive.
			/// </summary>
			public string TriggerExclString
			{
				set
				{
					triggerExclusive = SplitTriggerEntries(value);
				}
			}

			/// <summary>
			/// Splits on commas, trims each entry and drops empties, so "a, b,,c " gives
			/// ["a","b","c"]; a null argument throws on Split.
			/// </summary>
			private string[] SplitTriggerEntries(string triggerEntries)
			{
				return triggerEntries
					.Split(',')
					.Select(x => x.Trim())
					.Where(x => !string.IsNullOrEmpty(x))
					.ToArray();
			}
		}

		/// <summary>
		/// One log entry; Message holds the rendered text and MessageTemplate the template it came
		/// from.
		/// </summary>
		[ProtoContract]
		public class LogMessage
		{
			[ProtoMember(1)]
			public ComEnums.LcComponent LcComponent;
			[ProtoMember(2)]
			public LogLevel LogLevel;
			/// <summary>
			/// Serialized through protobuf-net's own DateTime handling.
			/// </summary>
			[ProtoMember(3)]
			public DateTime Timestamp;
			[ProtoMember(4)]
			public string Message;
			[ProtoMember(5)]
			public string MessageTemplate;
		}

		[ProtoContract]
		public class DoctornameAndLanr
		{
			[ProtoMember(1)]
			public string doctorName;
			[ProtoMember(2)]
			public string lanr;
		}

		[ProtoContract]
		public class RegistrationData
		{
			[ProtoMember(1)]
			public WorkplaceType workplaceType;
		}
		[ProtoContract]
		public class ClientInfos
		{
			[ProtoMember(1)]
			public string operatingSystem;
			[ProtoMember(2)]
			public EncContent encConfig;
			[ProtoMember(3)]
			public ClientInfoType type;
			/// <summary>
			/// Uses a list of pairs, not a dictionary, so a key may appear more than once.
			/// </summary>
			[ProtoMember(4)]
			public List<KeyValuePair<string, string>> unscheduledInfoUpdate;
			[ProtoMember(5)]
			public string ipAddresses;
			[ProtoMember(6)]
			public string installationPath;
			[ProtoMember(7)]
			public string encConfigPath;
			[ProtoMember(8)]
			public string apConfigPath;
		}
		[ProtoContract]
		public class DeviceIdData
		{
			[ProtoMember(1)]
			public string deviceId;
			[ProtoMember(2)]
			public string humanReadableDeviceId;
		}
		/// <summary>
		/// Wraps an EncContent for the encUpdateRequest field of LcServerCommand.
		/// </summary>
		[ProtoContract]
		public class EncUpdateRequest
		{
			[ProtoMember(1)]
			public EncContent encConfig;
		}

		[ProtoContract]
		public class EncContent
		{
			[ProtoMember(1)]
			public string lab6Url;
			[ProtoMember(2)]
			public string wsUrl;
			[ProtoMember(3)]
			public string umsUrl;

			/// <summary>
			/// Joins the three URLs with slashes; lab6Url "a", wsUrl "b" and a null umsUrl give
			/// "EncContent a/b/", because interpolation turns null into an empty string.
			/// </summary>
			public override string ToString()
			{
				return $"EncContent {this.lab6Url}/{this.wsUrl}/{this.umsUrl}";
			}
		}

		/// <summary>
		/// Linked to a signed document through QesDocumentInfo.auftrag.
		/// </summary>
		[ProtoContract]
		public class Order
		{
			[ProtoMember(1)]
			public long id;
			[ProtoMember(2)]
			public string barcode;
		}
	}

}
