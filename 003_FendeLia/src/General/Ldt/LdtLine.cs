using System;

namespace FendeLia.General.Ldt
{
    /*
 7.1.3 Features of an LDT-3 line
 An LDT-3 line may have a variable length.
 This is the reason why each line starts with its length in bytes.*/
    public class LdtLine
    {
        private const short CHARS_LINELENGTH = 3;
        private const short CHARS_IDENTIFIER = 4;
        private const short CHARS_NEWLINE = 2;

        public string Identifier { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Length counts the 3-digit prefix and two bytes for CR LF, e.g. identifier "3101" with
        /// "Anna" gives 3+4+4+2 = 13. It counts chars, so non-ASCII text may differ from the byte
        /// count.
        /// </summary>
        public int Length => (CHARS_LINELENGTH + Identifier.Length + Content.Length + CHARS_NEWLINE);

        public static LdtLine From(string textLine)
        {
            // Input lines shorter than 7 characters after trimming become an empty line with empty
            // identifier and content.
            textLine = textLine.Trim();
            if (textLine.Length < (CHARS_LINELENGTH + CHARS_IDENTIFIER))
            {
                return new LdtLine();
            }
            // The leading length field is skipped and not checked; Length is always recomputed
            // from the content.
            return new LdtLine { Identifier = textLine.Substring(CHARS_LINELENGTH, CHARS_IDENTIFIER), Content = textLine.Substring(CHARS_LINELENGTH + CHARS_IDENTIFIER) };
        }

        public LdtLine()
        {
            Identifier = "";
            Content = "";
        }

        public LdtLine(string identifier, string content)
        {
            Identifier = identifier;
            Content = content ?? "";
        }

        public override string ToString()
        {
            // Lengths above 999 print with more than three digits and break the fixed field
            // layout.
            return $"{Length:000}{Identifier}{Content}";
        }
    }
}
