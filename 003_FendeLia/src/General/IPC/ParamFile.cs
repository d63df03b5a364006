/*
 * Passes a string dictionary to another process through a temp file. Write serializes it with
 * protobuf into a new temp file, and WriteAndGetArgument turns that path into a " paramfile="
 * argument holding the UTF-8 path in Base64. ReadFromArgument decodes the path from the text after
 * the last "paramfile=", and Read deserializes the dictionary, deleting the file by default. Both
 * Read and Write log failures and return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FendeLia.General.Logging;
using ProtoBuf;

namespace FendeLia.General.IPC;

public static class ParamFile
{
    /// <summary>
    /// Returns "" for null or empty input, or when the file cannot be written, so callers can always
    /// append the result to an argument line.
    /// </summary>
    public static string WriteAndGetArgument(Dictionary<string, string> input)
    {
        if (input == null || input.Count == 0)
            return "";
        var path = Write(input);
        if (path == null)
            return "";
        return " paramfile=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(path));
    }

    public static Dictionary<string, string> ReadFromArgument(string parameter, bool delete = true)
    {
        if (string.IsNullOrEmpty(parameter))
            return null;
        // Taking the last piece after the marker accepts a whole argument line. A parameter
        // without the marker is taken as the Base64 text itself, and invalid Base64 throws
        // FormatException from here.
        var last = parameter.Split(new[] { "paramfile=" }, StringSplitOptions.None).Last().Trim();
        var path = Encoding.UTF8.GetString(Convert.FromBase64String(last));
        return Read(path, delete);
    }

    public static string Write(Dictionary<string, string> input)
    {
        try
        {
            using var ms = new MemoryStream();
            Serializer.Serialize(ms, input);
            // GetTempFileName creates an empty file with a unique name, which WriteAllBytes then
            // fills.
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }
        catch (Exception ex)
        {
            Logger.E("Error: " + ex.Message, $"{nameof(ParamFile)}.Write");
            return null;
        }
    }

    public static Dictionary<string, string> Read(string path, bool delete = true)
    {
        try
        {
            using var ms = new MemoryStream(File.ReadAllBytes(path));
            return Serializer.Deserialize<Dictionary<string, string>>(ms);
        }
        catch (Exception ex)
        {
            Logger.E("Error: " + ex.Message, $"{nameof(ParamFile)}.Read");
            return null;
        }
        finally
        {
            try
            {
                // Deletion runs in finally, so the file is removed even when reading or
                // deserializing failed.
                if (delete)
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Logger.W("Could not delete temp file: " + ex.Message, $"{nameof(ParamFile)}.Read");
            }
        }
    }
}
