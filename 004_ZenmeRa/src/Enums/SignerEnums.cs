/*
 * Protobuf-contract enums for signer card types and card-terminal types.
 */
using ProtoBuf;

namespace ZenmeRa.Enums;

public class SignerEnums
{
    [ProtoContract]
    public enum CardType
    {
        /// <summary>
        /// Unknown is -1, so eGK is 0, HbaGen0 is 1 and HbaGen2 is 2.
        /// </summary>
        [ProtoMember(1)]
        Unknown = -1,
        [ProtoMember(2)]
        eGK = 0,
        [ProtoMember(3)]
        HbaGen0,
        [ProtoMember(4)]
        HbaGen2
    }

    [ProtoContract]
    public enum TerminalType
    {
        [ProtoMember(1)]
        Other,
        [ProtoMember(2)]
        Cherry,
        [ProtoMember(3)]
        Orga
    }
}
