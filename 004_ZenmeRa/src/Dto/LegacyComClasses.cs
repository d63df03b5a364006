using System;
using System.Collections.Generic;
using ProtoBuf;
using ZenmeRa.Enums;
using ZenmeRa.Models;
using FendeLia.General.Logging;

namespace ZenmeRa.Dto {
    /// <summary>
    /// Dieses File muss von LabCommand und von Labtools gleich sein, es definiert die COM-Objekte für die Socket-Kommunikation
    /// </summary>
    public class LegacyComClasses {
        /// <summary>
        /// Envelope for every socket message; protobuf-net writes only the members that are set, so
        /// a reader must check each field for null to learn which payload arrived. Tag numbers are
        /// the wire identity: both sides must keep them, never renumber or reuse one, or older
        /// peers will read data into the wrong field.
        /// </summary>
        [ProtoContract()]
        public class LCByteMessage {

            /// <summary>
            /// Befehl an den Client
            /// </summary>
            [ProtoMember(1)]
            public LegacyComClasses.LCSERVERcommand lcCommand { get; set; }
            /// <summary>
            /// Dialog answers travel as a separate member beside the server command, so one message
            /// can carry both; readers should not assume only one field is filled.
            /// </summary>
            [ProtoMember(2)]
            public LegacyComClasses.OAAnswer oaAnswer { get; set; }


            /// <summary>
            /// Antwort / Commandas des Clients
            /// </summary>
            [ProtoMember(3)]
            public LegacyComClasses.CLIENTcommand clientCommand { get; set; }
            /// <summary>
            /// Log entries and server certificates use their own tags 4 and 5; adding a new payload
            /// type means taking a fresh tag above 5.
            /// </summary>
            [ProtoMember(4)]
            public LegacyComClasses.LogMessage logMessage { get; set; }
            /// <summary>
            /// Carries the PFX together with its password in the same message, so whoever builds or
            /// logs this envelope holds both secrets at once.
            /// </summary>
            [ProtoMember(5)]
            public LegacyComClasses.ServerCertificate serverCertificate { get; set; }

        }

        /// <summary>
        /// Server-to-client command; baseCommand selects which of the other members are meaningful.
        /// Tag 22 is absent from the sequence, so it should stay unused rather than be assigned to
        /// a new field with a different type.
        /// </summary>
        [ProtoContract()]
        public class LCSERVERcommand {
            /// <summary>
            /// der Basisbefehl der gesendet wurde
            /// </summary>

            [ProtoMember(1)]
            public string baseCommand { get; set; }


            /// <summary>
            /// Der Name des gesendeten Arztes 
            /// </summary>
            [ProtoMember(2)]
            public string arztname { get; set; }


            /// <summary>
            /// Die ArztID
            /// </summary>
            [ProtoMember(3)]
            public int aid { get; set; }


            /// <summary>
            /// Die optionale ArztpraxisID wird bei Login digital angeboten
            /// </summary>
            [ProtoMember(4)]
            public int apid { get; set; }

            /// <summary>
            /// Der Salt für die Anmeldung
            /// </summary>
            [ProtoMember(5)]
            public string salt { get; set; }


            /// <summary>
            /// Ein einzelner Scheindrucker den der Client als Standard setzem soll
            /// </summary>
            [ProtoMember(6)]
            public string scheindefaultprinter { get; set; }


            /// <summary>
            /// Ein einzelner Barcodedrucker den der Client als Standard setzen soll
            /// </summary>
            [ProtoMember(7)]
            public string barcodedefaultprinter { get; set; }


            /// <summary>
            /// Ein File als Base64 kodiert im Klassensystemformat
            /// </summary>
            [ProtoMember(8)]
            public ComClasses.PrintFile printfile { get; set; }


            /// <summary>
            /// Das OAAnswerFile muss an den Client gesendet werden
            /// </summary>
            [ProtoMember(9)]
            public ComClasses.OAAnswerFile oaanswerfile { get; set; }


            /// <summary>
            /// Konfigurationsbefehle für den Client
            /// </summary>
            [ProtoMember(10)]
            public ComClasses.Config config { get; set; }


            /// <summary>
            /// Message zum Drucken
            /// </summary>
            [ProtoMember(11)]
            public ComClasses.Message message { get; set; }


            /// <summary>
            /// Eine "Drucker:Schein"-Liste
            /// </summary>
            [ProtoMember(12)]
            public List<ComClasses.ScheinDrucker> scheindruckerliste { get; set; }


            /// <summary>
            /// Enthält die ServerZeit
            /// </summary>
            [ProtoMember(13)]
            public string servertime { get; set; }


            /// <summary>
            /// Der Client muss möglicherweise auf die Serverfunktionalität gebracht werden
            /// </summary>
            [ProtoMember(14)]
            public string clientoverride { get; set; }


            /// <summary>
            /// Dieses Objekt ist gefüllt, wenn eine digitale Signatur geliefert werden soll
            /// </summary>
            [ProtoMember(15)]
            public ComClasses.RequestDigitalSignature digitalsignature { get; set; }

            /// <summary>
            /// Zusätzliche Funktionen
            /// </summary>
            [ProtoMember(16)]
            public List<ComEnums.FeatureEnum> features { get; set; }
            
            /// <summary>
            /// UpdateID
            /// </summary>

            [ProtoMember(17)]
            public int upid { get; set; }


            /// <summary>
            /// Version als String 
            /// </summary>
            [ProtoMember(18)]
            public string version { get; set; }

            /// <summary>
            /// Releasenote als String
            /// </summary>
            [ProtoMember(19)] public string release_note { get; set; }


            /// <summary>
            /// UpdateURL als String
            /// </summary>
            [ProtoMember(20)]
            public string updateURL { get; set; }


            /// <summary>
            /// Eine Konfigurationsdatei Base64 kodiert
            /// </summary>
            [ProtoMember(21)]
            public ComClasses.ConfigFile configfile { get; set; }

            /// <summary>
            /// Das zum Format des Servers passende X509 Zertifikat in einer Base 64 kodierten Zeichenkette
            /// </summary>
            [ProtoMember(23)]
            public string x509base64 { get; set; }

            /// <summary>
            /// eine spezielle Version des x509 zertifikats von einem Client angefordert
            /// </summary>        
            [ProtoMember(24)]
            public string lanrRequestedCert { get; set; }

            /// <summary>
            /// Die LaborID
            /// </summary>        
            [ProtoMember(25)]
            public int lid { get; set; }

            /// <summary>
            /// Eine Nachricht, die im Client angezeigt werden soll
            /// </summary>
            [ProtoMember(26)]
            public string displayMessage { get; set; }


            /// <summary>
            /// Colorscheme-Objekt
            /// </summary>
            [ProtoMember(27)]
            public Colorscheme colorscheme { get; set; }

            /// <summary>
            /// das UpdatePackage, welches der Client installieren will
            /// </summary>
            [ProtoMember(28)]
            public byte[] updatePackageBytes { get; set; }

            /// <summary>
            /// Das Ergebnis der Zertifikatsanforderung
            /// </summary>
            [ProtoMember(29)] public ComEnums.ClientCertRequestResult requestResult { get; set; }


            /// <summary>
            /// Das Ergebnis der Zertifikatsabholung
            /// </summary>
            [ProtoMember(30)]
            public ComEnums.ClientCertCollectResult collectResult { get; set; }


            /// <summary>
            /// Mehrere Entries mit zuordenbaren Namen
            /// </summary>
            [ProtoMember(31)] public ComClasses.DoctornameAndLanr[] lanrs { get; set; }

            /// <summary>
            /// Die zu signierende Qes-Liste
            /// </summary>
            [ProtoMember(32)]
            public ComClasses.QesRequest qesRequest { get; set; }


            /// <summary>
            /// Die Antwort auf das Speichern der Qes-Signaturen
            /// </summary>
            [ProtoMember(33)]
            public ComClasses.SaveQesSignaturesResponse saveQesSignaturesResponse { get; set; }


            /// <summary>
            /// ClientID (Primärschlüssel) für die Abspeicherung von Confirmation Dialog Ergebnissen
            /// </summary>
            [ProtoMember(34)]
            public int? cid { get; set; }
        }


        /// <summary>
        /// Client-to-server reply or request; baseCommand again decides which members are read.
        /// Unlike the server command, apid is a string here, so the same practice ID crosses the
        /// wire in two different encodings depending on direction.
        /// </summary>
        [ProtoContract()]
        public class CLIENTcommand {
            /// <summary>
            /// der basisbefehl der über tcpip gesendet wurde
            /// </summary>
            [ProtoMember(1)]
            public string baseCommand { get; set; }


            /// <summary>
            /// die Kennung des Arztes
            /// </summary>
            [ProtoMember(2)]
            public string kennung { get; set; }


            /// <summary>
            /// Das dazugehörige PW als SHA256 getaggt
            /// </summary>
            [ProtoMember(3)]
            public string passwd { get; set; }


            /// <summary>
            /// Die Selektierte ArztpraxisID wird bei Login digital angeboten
            /// </summary>
            [ProtoMember(4)]
            public string apid { get; set; }


            /// <summary>
            /// Dieser Salt wird aus dem OriginalSalt und dem Nonce in einem SHA256 erzeugt (hier als HEX gespeichert)
            /// </summary>
            [ProtoMember(5)]
            public string salt { get; set; }


            /// <summary>
            /// die aktuelle Version des Clients
            /// </summary>
            [ProtoMember(6)]
            public string clientVersion { get; set; }


            /// <summary>
            /// Der zu setzende Schein Drucker, die der Client als Standard setzen soll
            /// </summary>
            [ProtoMember(7)]
            public string scheinDefaultPrinter { get; set; }


            /// <summary>
            /// Der zu setzende Barcode-Drucker, die der Client als Standard setzen soll
            /// </summary>
            [ProtoMember(8)]
            public string barcodeDefaultPrinter { get; set; }


            /// <summary>
            /// Eine Message, die ausgedruckt werden soll
            /// </summary>
            [ProtoMember(9)]
            public ComClasses.Message message { get; set; }

            /// <summary>
            /// Das FILE als Base64 kodiert im Klassensystemformat
            /// </summary>
            [ProtoMember(10)]
            public ComClasses.PrintFile printFile { get; set; }


            /// <summary>
            /// Eine Konfigurationsdatei
            /// </summary>
            [ProtoMember(11)]
            public ComClasses.ConfigFile configFile { get; set; }


            /// <summary>
            /// Die Liste der Scheindrucker
            /// </summary>
            [ProtoMember(12)]
            public List<ComClasses.ScheinDrucker> scheinDruckerListe { get; set; }


            /// <summary>
            /// das Enthält die Signatur des Clients zurück
            /// </summary>
            [ProtoMember(13)]
            public ComClasses.ResponseDigitalSignature digitalSignatures { get; set; }


            /// <summary>
            /// Das zum Format des Servers passende zurückgelieferte X509 Zertifikat in einer Base 64 kodierten Zeichenkette
            /// </summary>
            [ProtoMember(14)]
            public string x509base64 { get; set; }


            /// <summary>
            /// ClientUpdateID
            /// </summary>       
            [ProtoMember(15)]
            public int upid { get; set; }


            /// <summary>
            /// Clientversion
            /// </summary>
            [ProtoMember(16)]
            public string version { get; set; }


            /// <summary>
            /// Clientreleasenote
            /// </summary>
            [ProtoMember(17)]
            public string releaseNote { get; set; }

            /// <summary>
            /// Clientverionupdateurl
            /// </summary>
            [ProtoMember(18)]
            public string updateUrl { get; set; }


            /// <summary>
            /// Der vom Client bestätigte LANR
            /// </summary>        
            [ProtoMember(19)]
            public string confirmedLANR { get; set; }


            /// <summary>
            /// anonymisierte Version der Arztnummer für Debugging im Serverstatistikfile
            /// </summary>
            [ProtoMember(20)]
            public string alias { get; set; }


            /// <summary>
            /// Benutzername auf dem Rechner des Clients
            /// </summary>
            [ProtoMember(21)]
            public string hostUsername { get; set; }


            /// <summary>
            /// Liste der auf dem Client verfügbaren Drucker
            /// </summary>
            [ProtoMember(22)]
            public string availablePrinters { get; set; }


            /// <summary>
            /// Information zum verwendeten Betriebssystem des Clients
            /// </summary>
            [ProtoMember(23)]
            public string clientOs { get; set; }


            /// <summary>
            /// Passwort im Klartext, Base64 kodiert
            /// </summary>
            [ProtoMember(24)]
            public string plainPasswdBase64 { get; set; }


            /// <summary>
            /// Rechnername / Hostname, auf dem der Client läuft
            /// </summary>
            [ProtoMember(25)]
            public string deviceName { get; set; }


            /// <summary>
            /// eindeutige ID des auf dem Client verwendeten Geräts
            /// </summary>
            [ProtoMember(26)]
            public string deviceId { get; set; }


            /// <summary>
            /// Das mit dem auf der Smartcard hinterlegten privaten Schlüssel signierte ECDH_PUBLIC_KEY
            /// </summary>
            [ProtoMember(27)]
            public string signedChallenge { get; set; }


            /// <summary>
            /// Enthält das Signaturergebnis der für qes-Dokumente signierten Hashes
            /// </summary>
            [ProtoMember(28)]
            public ComClasses.QesResponse qesResponse { get; set; }


            /// <summary>
            /// Das Ergebnis eines Registrierungsvorgangs
            /// </summary>
            [ProtoMember(29)]
            public ComClasses.RegistrationData registrationData { get; set; }
        }


        /// <summary>
        /// Answer to a client dialog; requestID ties it back to the request it answers, so it must
        /// be echoed unchanged for the pairing to work.
        /// </summary>
        [ProtoContract()]
        public class OAAnswer {
            /// <summary>
            /// der basisbefehl der auf dem Client gewünscht wird
            /// </summary>
            [ProtoMember(1)]
            public string baseCommand { get; set; }


            /// <summary>
            /// der Answertype von der Zusatzformulardefinition
            /// </summary>
            [ProtoMember(2)]
            public ComEnums.OAAnswerTypeEnum answerType { get; set; }


            /// <summary>
            /// die Antwort des jeweilgen Dialogs (ok / text)
            /// </summary>
            [ProtoMember(3)]
            public ComClasses.WriteBack writeBack {get; set;}
            
         
            /// <summary>
            /// die RequestID ist die Antwortrequest ID
            /// </summary>
            [ProtoMember(4)]
            public string requestID { get; set; }

        }


        /// <summary>
        /// Log entry sent over the socket; the level enum comes from the logging library, so
        /// changing that enum's numeric values changes what the other side reads.
        /// </summary>
        [ProtoContract()]
        public class LogMessage {
            /// <summary>
            /// der basisbefehl der auf dem Client gewünscht wird
            /// </summary>
            [ProtoMember(1)]
            public string baseCommand { get; set; }


            /// <summary>
            /// Der Loglevel
            /// </summary>
            [ProtoMember(2)]
            public LogLevel logLevel { get; set; }


            /// <summary>
            /// Die Lognachricht
            /// </summary>
            [ProtoMember(3)]
            public string message { get; set; }


            /// <summary>
            /// Das Template der Lognachricht
            /// </summary>
            [ProtoMember(4)]
            public string messageTemplate { get; set; }
        }


        /// <summary>
        /// Delivers the server certificate as Base64 PFX; the password in pfxPassWord is needed to
        /// open it, so both fields must arrive together.
        /// </summary>
        [ProtoContract()]
        public class ServerCertificate {
            /// <summary>
            /// der basisbefehl der auf dem Client gewünscht wird
            /// </summary>
            [ProtoMember(1)]
            public string baseCommand { get; set; }


            /// <summary>
            /// Das PFX-Zertifikat Base64 kodiert
            /// </summary>
            [ProtoMember(2)]
            public string base64PFX { get; set; }


            /// <summary>
            /// Das Passwort des PFX-Zertifikats
            /// </summary>
            [ProtoMember(3)]
            public string pfxPassWord { get; set; }
        }
    }
}
