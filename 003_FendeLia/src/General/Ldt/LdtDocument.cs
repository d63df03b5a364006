using FendeLia.General.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FendeLia.General.Ldt
{



    /* 7.2 LDT-2 file
     *  7.2.1 Features of an LDT-2 file
     LDT-2 files sometimes exist as files underneath directories and sometimes receive a separate designation (file number).
     LDT-2 files are generally closed with a file end marker. In the LDT-2 scheme, this file end text record is defined as follows:

     "01380008103End of File"
      *  */


    public class Ldt2File : LdtFile
    {
        public override int GetVersion()
        {
            return 2;
        }

        public static Ldt2File From(LdtFile ldtFile)
        {
            if (ldtFile.GetVersion() != 2)
            {
                return null;
            }
            return new Ldt2File { lines = ldtFile.lines };
        }

    }

    /* 7.1 LDT-3 file
     *  7.1.1 Features of an LDT-3 file
     LDT-3 files sometimes exist as files underneath directories and sometimes receive a separate designation (file number).

     LDT-3 files are usually closed with a file end marker. In the LDT-3 scheme, this file end text record is defined as follows:

     "01380008103End of File"
     */
    /* LDT2-Subtypes
     * 8999 Dateiversion LDT 2.0 
8406 Session Command wird in der 3000Variante nur noch teilweise benutzt 
8407 Session Command Response wird in der 3000Variante nur noch teilweise benutzt 
9875 Freie Kommentarzeile in der 108 stehen Text oder Blobreferenz.
     */
    public class Ldt3File : LdtFile
    {
        public override int GetVersion()
        {
            return 3;
        }

        public static Ldt3File From(LdtFile ldtFile)
        {
            if (ldtFile.GetVersion() != 3)
            {
                return null;
            }
            return new Ldt3File { lines = ldtFile.lines };
        }

        public static bool IsLdt3File(LdtFile ldtFile)
        {
            // Checks the first segment for a 8132 identifier in its second line or Obj_0032 as the
            // content of its third; fewer than three lines means version 2. First throws on a file with no lines
            // only if no segment was produced, which cannot happen since an empty file still
            // yields one empty segment.
            LdtSegment firstSegment = ldtFile.ComputeLdt3Segments().First();
            if (firstSegment.lines.Count < 3)
            {
                return false;
            }
            return firstSegment.lines[1].Identifier.Equals("8132") || firstSegment.lines[2].Content.Equals("Obj_0032");
        }
    }

    /// <summary>
    /// Holds the parsed lines; segment views below share the same line objects, so edits through a
    /// segment change the file.
    /// </summary>
    public class LdtFile
    {
        public IList<LdtLine> lines;
        public LdtFile()
        {
            lines = new List<LdtLine>();
        }

        public override string ToString() // toLdtString
        {
            StringBuilder ldtString = new StringBuilder();
            foreach (LdtLine line in lines)
            {
                ldtString.AppendLine(line.ToString());
            }
            return ldtString.ToString();
        }

        public virtual int GetVersion()
        {
            if (Ldt3File.IsLdt3File(this))
            {
                return 3;
            }
            return 2;
        }

        /// <summary>
        /// Splits after each 8001 segment end; trailing lines without an 8001 form a final segment
        /// and are logged as invalid boundaries.
        /// </summary>
        public IList<LdtSegment> ComputeLdt3Segments()
        {
            IList<LdtSegment> segments = new List<LdtSegment>();
            LdtSegment segment = new LdtSegment(); 
            foreach (LdtLine line in lines)
            {
                segment.lines.Add(line);
                if (line.Identifier == "8001")
                {
                    segments.Add(segment);
                    segment = new LdtSegment();
                }
            }
            if (segment.lines.Count > 0)
            {
                Logger.D("LdtSegment computation found invalid segment boundaries (no segment end 8001 at end of file)");
                segments.Add(segment);
            }
            return segments;
        }

        /// <summary>
        /// Splits before each 8000 segment header; lines before the first header form their own
        /// segment, and the last segment is always added even if empty.
        /// </summary>
        public IList<LdtSegment> ComputeSegments()
        {
            IList<LdtSegment> segments = new List<LdtSegment>();
            LdtSegment segment = new LdtSegment();
            foreach (LdtLine line in lines)
            {
                if (line.Identifier == "8000" && segment.lines.Count > 0)
                {
                    segments.Add(segment);
                    segment = new LdtSegment();
                }

                segment.lines.Add(line);
            }
            segments.Add(segment);
            return segments;
        }

        public static LdtFile From(string input)
        {
            // Only one trailing newline pair is trimmed; further blank lines become empty LdtLine
            // objects.
            string[] lineSplit = input.TrimEnd('\n').TrimEnd('\r').Split(new String[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            IList<LdtLine> lines = new List<LdtLine>();
            lineSplit.ToList().ForEach(stringLine => {
                lines.Add(LdtLine.From(stringLine)); 
            });
            return new LdtFile { lines = lines };
        }

        /// <summary>
        /// Segment checksums are filled first, then the file length into 9202 lines of the last
        /// segment, then the lines are rebuilt from the segments in order.
        /// </summary>
        public void ComputeChecksums()
        {
            IList<LdtSegment> segments = ComputeSegments();
            ((List<LdtSegment>)segments).ForEach(segment =>
            {
                segment.ComputeChecksums();
            });
            // The file total uses the line lengths before the 9202 content is set; with its fixed
            // 8 digits the length does not change afterwards.
            int fileChecksum = lines.Sum(line => line.Length);
            ((List<LdtLine>)segments.Last().lines).FindAll(line => line.Identifier == "9202").ForEach(line =>
                { line.Content = $"{fileChecksum:00000000}"; });
            lines.Clear();
            foreach (LdtSegment segment in segments)
            {
                ((List<LdtLine>)lines).AddRange(segment.lines);
            }
        }
    }



    /*7.1.4

     7.1.4 Features of an LDT-3 segment (bundle)
     An LDT-3 segment (a bundle in 3002) begins with the segment header ("8000")
     and ends with the section end ("8001").
     */
    public class LdtSegment
    {

        public IList<LdtLine> lines;


        public LdtSegment()
        {
            lines = new List<LdtLine>();
        }

        /*7.1.5

         7.1.5 Features of an LDT-3 segment checksum
         The segment checksum ("8100") fills itself with the 5-digit length of the bundle.
         The count of the byte of each line of the block is summarized.
         The length indication (first 3 bytes) of the line is also included.

         if the byte count is lower than 5 digits, the missing digits are aligned in size.*/
        public void ComputeChecksums()
        {
            // Segment length counts every line including its own 8100 line, e.g. lines of 20, 15
            // and 14 bytes give "00049"; five digits are kept, so the checksum line length stays
            // fixed.
            int segmentChecksum = lines.Sum(line => line.Length);
            ((List<LdtLine>)lines).FindAll(line => line.Identifier == "8100").ForEach(line =>
                { line.Content = $"{segmentChecksum:00000}"; });
        }

    }
}
