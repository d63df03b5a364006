/*
 * Reads parsed LDT lines and either prints chosen fields to the console or builds a text summary
 * of patients and examination results. The LdtFile overloads check GetVersion and forward to the
 * Ldt2File or Ldt3File overload. Console output walks the segments from ComputeLdt3Segments. The
 * summaries walk the flat line list and carry earlier values forward, so line order decides what
 * each row shows.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FendeLia.General.Ldt
{
    public class Extractor
    {
        private const string PAP_MARKER = "PAP:";
        /// <summary>
        /// Tested before RESULT_MARKER below, because "HPV Ergebnis:" itself contains "Ergebnis:"
        /// and would otherwise be cut after that marker.
        /// </summary>
        private const string HPV_MARKER = "HPV Ergebnis:";
        private const string RESULT_MARKER = "Ergebnis:";
        /// <summary>
        /// Names shorter than this are padded with spaces, and longer names are kept whole, so the
        /// columns only line up up to this width.
        /// </summary>
        private readonly int maxExaminationLength = 40;
        public Extractor(int? maxExaminationLength = null)
        {
            // The field initializer has already set 40 when this runs, so null keeps 40. A
            // negative value makes PadRight throw ArgumentOutOfRangeException later.
            this.maxExaminationLength = maxExaminationLength ?? this.maxExaminationLength;
        }
        public static void ExtractText(LdtFile file)
        {
            if (file.GetVersion() == 3)
            {
                ExtractText(Ldt3File.From(file));
                return;
            }
            ExtractText(Ldt2File.From(file));
        }

        /// <summary>
        /// Prints matches from every segment in line order, with a blank line after each segment.
        /// Unlike the LDT-3 overload, 3101 and 3102 print wherever they appear.
        /// </summary>
        public static void ExtractText(Ldt2File file)
        {
            var segments = file.ComputeLdt3Segments();
            foreach (LdtSegment segment in segments)
            {
                foreach (LdtLine line in segment.lines)
                {

                    if (line.Identifier == "3101")
                    {
                        Console.WriteLine("Vorname: " + line.Content);
                    }

                    if (line.Identifier == "3102")
                    {
                        Console.WriteLine("Nachname: " + line.Content);
                    }

                    if (line.Identifier == "8410")
                    {
                        Console.WriteLine("UNT Kürzel: " + line.Content);
                    }

                    if (line.Identifier == "8411")
                    {
                        Console.WriteLine("UNT Langname: " + line.Content);
                    }

                    if (line.Identifier == "8420")
                    {
                        Console.WriteLine("UNT Ergebnis: " + line.Content);
                    }
                }
                Console.WriteLine();
            }
        }

        public static void ExtractText(Ldt3File file)
        {
            var segments = file.ComputeLdt3Segments();
            foreach (LdtSegment segment in segments)
            {
                // Reset for each segment and set again by each 8145 line, so names print only
                // after a Patient marker in the same segment.
                bool isPatientSegment = false;
                foreach (LdtLine line in segment.lines)
                {
                    if (line.Identifier == "8145")
                    {
                        isPatientSegment = line.Content == "Patient";
                    }

                    if (isPatientSegment && line.Identifier == "3101")
                    {
                        Console.WriteLine("Vorname: " + line.Content);
                    }

                    if (isPatientSegment && line.Identifier == "3102")
                    {
                        Console.WriteLine("Nachname: " + line.Content);
                    }

                    if (line.Identifier == "8410")
                    {
                        Console.WriteLine("UNT Kürzel: " + line.Content);
                    }

                    if (line.Identifier == "8411")
                    {
                        Console.WriteLine("UNT Langname: " + line.Content);
                    }

                    if (line.Identifier == "8420")
                    {
                        Console.WriteLine("UNT Ergebnis: " + line.Content);
                    }
                }

                Console.WriteLine();
            }
        }

        public string GetTextualLdtExaminationOverview(LdtFile file)
        {
            if (file.GetVersion() == 3)
            {
                return GetTextualLdtExaminationOverview(Ldt3File.From(file));
            }

            return GetTextualLdtExaminationOverview(Ldt2File.From(file));
        }

        /// <summary>
        /// Writes one Patient row per 3103 line and one result row per 8420 line, reading the file
        /// as one sequence without segment boundaries.
        /// </summary>
        public string GetTextualLdtExaminationOverview(Ldt2File file)
        {
            
            StringBuilder result = new StringBuilder();
            string patientLastname = "unknown";
            string patientFirstname = "unknown";
            string patientBirthdate = "";
            string examinationName = "";
            string patientId = "";
            foreach (LdtLine line in file.lines)
            {
                if (line.Identifier == "0101")
                {
                    patientId = line.Content;
                }

                if (line.Identifier == "3101")
                {
                    patientFirstname = line.Content;
                }

                if (line.Identifier == "3102")
                {
                    patientLastname = line.Content;
                }

                if (line.Identifier == "3103")
                {
                    // ParseExact throws FormatException unless the content is a valid yyyyMMdd
                    // date, and that ends the whole summary. The row uses the current culture's
                    // short date and whatever names and ID were seen so far, or "unknown" if none
                    // were.
                    patientBirthdate = DateTime.ParseExact(line.Content, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("d");
                    result.Append($"Patient: {patientLastname} {patientFirstname}, {patientBirthdate} ({patientId}){Environment.NewLine}");
                }

                if (line.Identifier == "8411")
                {
                    examinationName = line.Content;
                }

                if (line.Identifier == "8420")
                {
                    // Example: examination name TSH with width 40 gives TSH plus 37 spaces, then
                    // ": " and the result. If no 8411 line has been seen yet, only padding is
                    // written.
                    result.Append(examinationName.PadRight(maxExaminationLength));
                    result.Append($": {line.Content}{Environment.NewLine}");
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Works like the LDT-2 summary, but names and birth date count only inside a
        /// Patient-marked segment and the ID comes from 0105. Marker lines of an Obj_0068 block are
        /// joined into one row.
        /// </summary>
        public string GetTextualLdtExaminationOverview(Ldt3File file)
        {
            
            StringBuilder result = new StringBuilder();
            string patientLastname = "unknown";
            string patientFirstname = "unknown";
            string patientBirthdate = "";
            string examinationName = "";
            string patientId = "";
            // Holds the content of the latest 8002 line. Only one level is tracked: an inner 8002
            // replaces it, and the inner 8003 clears both it and the collected text.
            string lastPointer = null;
            string concatenatedResult = null;
            bool isPatientSegment = false;
            foreach (LdtLine line in file.lines)
            {
                if (line.Identifier == "8002")
                {
                    lastPointer = line.Content;
                }
                else if (line.Identifier == "8003")
                {
                    // A row is written only when the block being closed is Obj_0068 and at least
                    // one marker line was collected.
                    if (lastPointer == "Obj_0068" && concatenatedResult != null)
                    {
                        result.Append(examinationName.PadRight(maxExaminationLength));
                        // Whitespace runs collapse to single spaces, so the joined result stays on
                        // one row.
                        result.Append($": {Regex.Replace(concatenatedResult, @"\s+", " ")}{Environment.NewLine}");
                    }
                    lastPointer = null;
                    concatenatedResult = null;
                }

                if (line.Identifier == "0105")
                {
                    patientId = line.Content;
                }

                // Not reset per segment here, so it holds until the next 8145 line anywhere in the
                // file.
                if (line.Identifier == "8145")
                {
                    isPatientSegment = line.Content == "Patient";
                }

                if (isPatientSegment && line.Identifier == "3101")
                {
                    patientFirstname = line.Content;
                }

                if (isPatientSegment && line.Identifier == "3102")
                {
                    patientLastname = line.Content;
                }

                if (isPatientSegment && line.Identifier == "3103")
                {
                    patientBirthdate = DateTime.ParseExact(line.Content, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("d");
                    result.Append($"Patient: {patientLastname} {patientFirstname}, {patientBirthdate} ({patientId}){Environment.NewLine}");
                }

                if (line.Identifier == "8411")
                {
                    examinationName = line.Content;
                }

                if (line.Identifier == "8420")
                {
                    result.Append(examinationName.PadRight(maxExaminationLength));
                    result.Append($": {line.Content}{Environment.NewLine}");
                }

                if (line.Identifier == "3564" && lastPointer == "Obj_0068")
                {
                    if (line.Content.Contains(PAP_MARKER))
                    {
                        // Appending to null yields just the new text. The text from the marker
                        // onward is kept, so "x PAP: II" adds "PAP: II".
                        concatenatedResult += line.Content.Substring(line.Content.IndexOf(PAP_MARKER));
                    }
                    else if (line.Content.Contains(HPV_MARKER))
                    {
                        // Einzeiler
                        concatenatedResult = concatenatedResult + " &" + line.Content;
                    }
                    else if (line.Content.Contains(RESULT_MARKER))
                    {
                        // Only the text after the marker is kept.
                        concatenatedResult += line.Content.Substring(line.Content.IndexOf(RESULT_MARKER) + RESULT_MARKER.Length);
                    }
                }
            }

            return result.ToString();
        }
    }
}
