using System;

using FendeLia.General.Helper;

namespace ZenmeRa.Models;

public class Jwt
{
    public static bool IsJwt(string jwt)
    {
        //File Content (base64 encoded)
        //fields are seperated by a ., eg xxx.dddd.tttt
        //first is the header field
        //second the data field (either a application specific one or a content specific)
        //third is the signature

        string[] parts = jwt.Replace('_', '/').Replace('-', '+').Split('.');
        // Exactly three dot-separated parts are required. The signature is not verified; only the
        // format is checked.
        if (parts.Length != 3) return false;

        try
        {
            //Base64 strings with padding are a multiple of 4 long
            //Pad string with =, to make it a multiple of 4 long, then try to decode it
            Convert.FromBase64String(parts[0] + new string('=', (4 - (parts[0].Length % 4)) % 4));
            Convert.FromBase64String(parts[1] + new string('=', (4 - (parts[1].Length % 4)) % 4));
            Convert.FromBase64String(parts[2] + new string('=', (4 - (parts[2].Length % 4)) % 4));
        }
        catch
        {
            // Any decode failure in any part marks the string as not a token.
            return false;
        }

        return true;
    }

    public enum TokenSubject
    {
        /// <summary>
        /// The string values presumably match the token's sub claim; None maps to the empty string.
        /// </summary>
        [StringValue("")]
        None = 0,
        [StringValue("password_reset")]
        PasswordReset = 1,
        [StringValue("accept_toc")]
        AcceptToc = 2,
        [StringValue("authentication")]
        Authentication = 3,
        [StringValue("quick_access_notification")]
        QuickAccessNotification = 4,
        [StringValue("lc_registration")]
        LcRegistration = 5,
        [StringValue("two_factor_authentication")]
        TwoFactorAuthentication = 6,
    }

    public class JwtPayload
    {
        public JwtPayloadUser? user { get; set; }
        /// <summary>
        /// iat and exp are held as int seconds.
        /// </summary>
        public int? iat { get; set; }
        public int? exp { get; set; }
        public string? sub { get; set; }
        public string? jti { get; set; }
    }

    public class JwtPayloadUser
    {
        public long? id { get; set; }
        public int? entityId { get; set; }
        public int? entityType { get; set; }
    }
}
