/*
 * Checks conversion between the protobuf legacy message form and the current ComClasses messages.
 * A legacy client command must come back as an LcClientCommand, and an OA answer must go to legacy
 * form and back with its fields intact.
 */
using ProtoBuf;
using ZenmeRa.Dto;
using static ZenmeRa.Enums.ComEnums;

namespace Tests.ZenmeRa;

public class ComClassesTests
{
    /// <summary>
    /// Serializes with protobuf-net, producing the raw bytes that FromLegacyMessage reads as if
    /// they had been received.
    /// </summary>
    private static byte[] Bytes(LegacyComClasses.LCByteMessage message)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        return stream.ToArray();
    }

    [Fact]
    public void LegacyClientCommandArrivesAsLcClientCommand()
    {
        var legacy = new LegacyComClasses.LCByteMessage
        {
            clientCommand = new LegacyComClasses.CLIENTcommand
            {
                baseCommand = "login", kennung = "ABC123", apid = "7", clientVersion = "4.2.0",
                message = new ComClasses.Message { inhalt = "hallo", typ = "info" }
            }
        };

        // IsType fails unless the result is exactly an LcClientCommand, and returns it already
        // cast.
        var command = Assert.IsType<ComClasses.LcClientCommand>(ComClasses.FromLegacyMessage(Bytes(legacy)));

        Assert.Equal(("login", "ABC123", "7", "4.2.0"), (command.baseCommand, command.kennung, command.apid, command.clientVersion));
        Assert.Equal("hallo", command.message.inhalt);
    }

    [Fact]
    public void OaAnswerGoesToLegacyAndComesBack()
    {
        var message = new ComClasses.LCByteMessage
        {
            oaAnswer = new ComClasses.OAAnswer
            {
                answerType = OAAnswerTypeEnum.PDF, requestID = "r-42",
                writeBack = new ComClasses.WriteBack { id = "5", name = "Muster", flexFelder = new Dictionary<string, string> { { "k", "v" } } }
            }
        };

        var legacy = ComClasses.ToLegacyMessage(message);
        // The legacy answer carries the base command "oaanswer" and the request ID, and no client
        // command is set.
        Assert.Equal(("oaanswer", "r-42"), (legacy.oaAnswer.baseCommand, legacy.oaAnswer.requestID));
        Assert.Null(legacy.clientCommand);

        // The answer goes through real bytes, so the enum, the nested write-back and the
        // dictionary must all survive serialization.
        var answer = Assert.IsType<ComClasses.OAAnswer>(ComClasses.FromLegacyMessage(Bytes(legacy)));
        Assert.Equal((OAAnswerTypeEnum.PDF, "r-42", "Muster", "v"), (answer.answerType, answer.requestID, answer.writeBack.name, answer.writeBack.flexFelder["k"]));
        // A message with neither a client command nor an answer gives null.
        Assert.Null(ComClasses.FromLegacyMessage(Bytes(new LegacyComClasses.LCByteMessage { logMessage = new LegacyComClasses.LogMessage { message = "x" } })));
    }
}
