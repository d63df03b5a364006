/*
 * Turns raw LDT text into an LdtFile by splitting on CRLF, CR or LF and parsing each piece with
 * LdtLine.From in order. A trailing newline adds one empty line.
 */
using System;

namespace FendeLia.General.Ldt
{
    public static class Parser
    {
        public static LdtFile ParseText(string input)
        {
            return ParseText(input.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None));
        }
        public static LdtFile ParseText(string[] input)
        {
            LdtFile newLdtFile = new LdtFile();
            foreach (string inputLine in input)
            {
                newLdtFile.lines.Add(LdtLine.From(inputLine));
            }
            return newLdtFile;
        }
    }
}
