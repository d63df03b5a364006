/*
 * Holds a set of color strings and an optional logo. The object can be sent through protobuf or
 * written as one pipe-separated string.
 */
using System;

using ProtoBuf;

namespace ZenmeRa.Models;

[ProtoContract]
public class Colorscheme
{
    [ProtoMember(1)]
    public string? Background { get; set; }
    [ProtoMember(2)]
    public string? Button { get; set; }
    [ProtoMember(3)]
    public string? Highlight { get; set; }
    [ProtoMember(4)]
    public string? Textbackground { get; set; }
    [ProtoMember(5)]
    public string? Text { get; set; }
    [ProtoMember(6)]
    public string? Headertext { get; set; }
    /// <summary>
    /// Protobuf carries the logo only through this Base64 view of the bytes. A null or empty string
    /// sets Logo to null, and invalid Base64 throws FormatException.
    /// </summary>
    [ProtoMember(7)]
    public string? LogoBase64
    {
        get { return Logo is not null ? Convert.ToBase64String(Logo) : null; }
        set { Logo = value is not null && !string.IsNullOrEmpty(value) ? Convert.FromBase64String(value) : null; }
    }
    public byte[]? Logo { get; set; }

    public override string ToString()
    {
        return $"{Background}|{Button}|{Highlight}|{Textbackground}|{Text}|{Headertext}|{LogoBase64}";
    }

    /// <summary>
    /// Reads the seven fields in ToString order. With fewer than seven parts it throws
    /// IndexOutOfRangeException; for example "a|b|c" fails at cols[3].
    /// </summary>
    public static Colorscheme FromString(string colors)
    {
        string[] cols = colors.Split('|');

        return new Colorscheme()
        {
            Background = cols[0],
            Button = cols[1],
            Highlight = cols[2],
            Textbackground = cols[3],
            Text = cols[4],
            Headertext = cols[5],
            LogoBase64 = cols[6],
        };
    }
}
