/*
 * Plain serializable data holders for the signing flow, nested in SignerClasses; each exposes
 * private fields through get/set properties with no validation or logic. LANRCombine ties an aid
 * and an HBA certificate, as fingerprint and Base64 text, to a list of LANRDoc entries, each
 * pairing a document name with a LANR. SignRetryConfirmationData carries what a signature retry
 * needs after a user confirmation. CardTerminal and CardSlot describe hardware, while
 * EmptyCardTerminal, UserCanceledMessage and ErrorMessage serve as result or message types.
 * Reference-typed members stay null until a caller assigns them.
 */
using System;
using System.Collections.Generic;
using ZenmeRa.Enums;

namespace ZenmeRa.Dto {
    public class SignerClasses {
        [Serializable]
        public class LANRCombine {
            /// <summary>
            /// These backing fields are what the runtime's [Serializable] field-based serialization
            /// writes, so renaming them changes the serialized form.
            /// </summary>
            private int aid;
            private string hbaFingerPrint;
            private string HbaX509base64;
            private List<LANRDoc> lanrDocs;


            //Hier kommt die x509getSignerfingerprint rein
            public string HbaFingerPrint {
                get => hbaFingerPrint;
                set => hbaFingerPrint = value;
            }


            public string HbaX509Base64 {
                get => HbaX509base64;
                set => HbaX509base64 = value;
            }

            public int Aid {
                get => aid;
                set => aid = value;
            }

            /// <summary>
            /// Starts out null, not empty, so a caller must assign a list before adding LANRDoc
            /// entries.
            /// </summary>
            public List<LANRDoc> LanrDocs {
                get => lanrDocs;
                set => lanrDocs = value;
            }

            [Serializable]
            public class LANRDoc {
                private string docName;
                private string lanr;


                //Die LANR die an den Server zurückgeliefert wird
                public string Lanr {
                    get => lanr;
                    set => lanr = value;
                }


                //Der Name des Dokuments damit der Client zuordnen kann
                public string DocName {
                    get => docName;
                    set => docName = value;
                }
            }
        }


        [Serializable]
        public class SignRetryConfirmationData {
            private byte[] certFingerprint;
            private bool confirmedByUser;
            private object formatParam;
            private byte[] fullCert;
            /// <summary>
            /// Holds one hash per int key: a second Add with the same key throws, while the indexer
            /// overwrites the earlier hash.
            /// </summary>
            private Dictionary<int, byte[]> hashesToBeSigned;

            private string resourceId;


            /// <summary>
            /// Resource-ID für dialogtypebased Signaturen
            /// </summary>
            public string ResourceId {
                get => resourceId;
                set => resourceId = value;
            }

            /// <summary>
            /// Certificate-Fingerprint für private Signaturen
            /// </summary>
            public byte[] CertFingerprint {
                get => certFingerprint;
                set => certFingerprint = value;
            }

            /// <summary>
            /// Hashes zu signieren für private Signaturen
            /// </summary>
            public Dictionary<int, byte[]> HashesToBeSigned {
                get => hashesToBeSigned;
                set => hashesToBeSigned = value;
            }

            /// <summary>
            /// Komplettes Zert für private Signaturen
            /// </summary>
            public byte[] FullCert {
                get => fullCert;
                set => fullCert = value;
            }

            /// <summary>
            /// Ist "true", wenn der User auf OK geklickt hat, "false", wenn der User auf Abbrechen geklickt hat
            /// </summary>
            public bool ConfirmedByUser {
                // A new instance reads false, the same value a cancel produces, until the dialog
                // result is written.
                get => confirmedByUser;
                set => confirmedByUser = value;
            }

            /// <summary>
            /// Zusätzliche Parameter für Format oder Id von Dokumenten o.ä.
            /// </summary>
            public object FormatParam {
                // Because the class is [Serializable], any object stored here must itself be
                // serializable for the whole instance to serialize.
                get => formatParam;
                set => formatParam = value;
            }
        }


        [Serializable]
        public class CardTerminal {
            /// <summary>
            /// The ushort type limits ports to 0–65535; an unset instance reports 0.
            /// </summary>
            private ushort portNumber;
            private SignerEnums.TerminalType type;

            public SignerEnums.TerminalType Type {
                get => type;
                set => type = value;
            }


            public ushort PortNumber {
                get => portNumber;
                set => portNumber = value;
            }
        }


        [Serializable]
        public class CardSlot {
            private string serialnumber;

            /// <summary>
            /// The byte type limits slot numbers to 0–255.
            /// </summary>
            private byte slot;


            public byte Slot {
                get => slot;
                set => slot = value;
            }


            public string Serialnumber {
                get => serialnumber;
                set => serialnumber = value;
            }
        }


        /// <summary>
        /// Adds no members, so an instance behaves as a CardTerminal whose Type is the enum's zero
        /// value and PortNumber is 0 unless set.
        /// </summary>
        [Serializable]
        public class EmptyCardTerminal : CardTerminal {
            #region Constructors

            public EmptyCardTerminal() {
            }

            #endregion
        }


        /// <summary>
        /// Carries no data; its type alone is the information it conveys.
        /// </summary>
        [Serializable]
        public class UserCanceledMessage {
            #region Constructors

            public UserCanceledMessage() {
            }

            #endregion
        }


        [Serializable]
        public class ErrorMessage {
            private object param;
            private string resourceId;

            public string ResourceId {
                get => resourceId;
                set => resourceId = value;
            }


            /// <summary>
            /// Typed as object, so whatever is stored here must be serializable for an ErrorMessage
            /// to serialize.
            /// </summary>
            public object Param {
                get => param;
                set => param = value;
            }
        }
    }
}
