/*
 * Stores one version string in a file as protobuf bytes XORed with a repeating ASCII key; Generate
 * encodes, Write saves Generate's output, and Read reverses the XOR before deserializing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FendeLia.General.Logging;
using ZenmeRa.Utils;
using ProtoBuf;

namespace ZenmeRa.Core;

public static class VersionFile
{
    [ProtoContract]
    public class Version
    {
        [ProtoMember(1)] public string VersionString;
    }

    /// <summary>
    /// Byte i is XORed with key byte i modulo the key length, so applying the same step twice
    /// restores the original bytes.
    /// </summary>
    private static readonly byte[] xorKey = Encoding.ASCII.GetBytes("pleasedontedit");

    public static Version Read()
    {
        try
        {
            using MemoryStream stream = new MemoryStream(File.ReadAllBytes(Paths.Instance.VersionFile()).Select((b, i) => (byte)(b ^ xorKey[i % xorKey.Length])).ToArray()); //Bad code to avoid casual editing.
            return Serializer.Deserialize<Version>(stream);
        }
        catch (Exception ex)
        {
            // Any read, XOR or parse failure is logged and returned to callers as null.
            Logger.E("Error " + ex.Message, "VersionFile.Read");
            return null;
        }
    }

    public static void Write(Version version)
    {
        File.WriteAllBytes(Paths.Instance.VersionFile(),Generate(version));
    }

    public static byte[] Generate(Version version)
    {
        using MemoryStream stream = new MemoryStream();
        Serializer.Serialize(stream, version);
        // With this 14-byte key, the byte at index 14 wraps around and uses key byte 0.
        return stream.ToArray().Select((b, i) => (byte)(b ^ xorKey[i % xorKey.Length])).ToArray(); //Bad code to avoid casual editing.
    }
}
