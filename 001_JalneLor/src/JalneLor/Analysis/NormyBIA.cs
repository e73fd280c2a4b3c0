/*
 * Looks up normal min–max ranges for body-composition parameters by sex and age. The static
 * constructor parses the embedded semicolon-separated table once into Norms, and GetNormal picks
 * the first matching row, deriving MUSCLE ranges from the ICW rows and FFM ranges from the FAT
 * rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using CsvHelper.Configuration;

namespace JalneLor.Analysis
{
    class NormyBIA
    {
        const string CSV_with_headers =
        @"Parameter;Gender;AgeFrom;AgeTo;Min;Max
PA50;M;0;100;6,4;10
PA50;F;0;100;5,9;10
TBW;M;1;4;63;66
TBW;M;5;9;65;68
TBW;M;10;17;61;66
TBW;M;18;100;55;65
TBW;F;1;4;64;67
TBW;F;5;9;63;66
TBW;F;10;17;57;62
TBW;F;18;100;50;60
ECW;M;0;100;26;26
ECW;F;0;100;20;20
ICW;M;0;100;34;34
ICW;F;0;100;30;30
FAT;M;0;4;16;20
FAT;M;5;9;12;15
FAT;M;10;17;12;18
FAT;M;18;30;12;18
FAT;M;31;40;13;19
FAT;M;41;50;14;20
FAT;M;51;60;16;20
FAT;M;61;100;17;21
FAT;F;0;4;15;19
FAT;F;5;9;15;19
FAT;F;10;17;18;25
FAT;F;18;30;20;26
FAT;F;31;40;21;27
FAT;F;41;50;22;28
FAT;F;51;60;22;30
FAT;F;61;100;22;31";

        private static List<BIANorm> Norms = new List<BIANorm>();

        static NormyBIA()
        {
            using (var stringReader = new StringReader(CSV_with_headers))
            {
                var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                // The table writes decimals with a comma, as in 6,4, so the invariant culture is
                // copied with a comma separator so that such values read as 6.4.
                culture.NumberFormat.NumberDecimalSeparator = ",";
                var config = new CsvConfiguration(culture)
                {
                    HasHeaderRecord = true,
                    Delimiter = ";", // Používáme středník jako oddělovač
                    Quote = '"' // Výchozí hodnota je default
                };
                using (var csv = new CsvReader((TextReader)stringReader, config))
                {

                    // CsvHelper maps the header names onto the BIANorm properties of the same
                    // names.
                    Norms = csv.GetRecords<BIANorm>().ToList();


                }
            }
        }

        /// <summary>
        /// Vrací normy ve formátu Min max pro určitou BIA hodnotu
        /// </summary>
        /// <param name="code">BIA code</param>
        /// <param name="gender">gender: M nebo F</param>
        /// <param name="age">age of patient</param>
        /// <returns></returns>
        public static (float min, float max) GetNormal(string code, string gender, double age)
        {
            string code2;
            switch (code)
            {
                case "MUSCLE":
                    code2 = "ICW"; break;
                case "FFM":
                    code2 = "FAT"; break;
                default: 
                    code2 = code; 
                    break;
            }

            // Math.Round uses banker's rounding, so 16.5 becomes 16 and 17.5 becomes 18; rows
            // cover whole years, and an age of 0 finds no TBW row.
            age = Math.Round(age);
            var n = Norms.FirstOrDefault(n => n.Parameter == code2 && n.Gender == gender && n.AgeFrom <= age && n.AgeTo >= age);

            // No row for the code, gender or age gives (0, 0); gender is compared exactly, so only
            // M or F match.
            if (n is null) return (0, 0); 

            if(code == "FFM")
            {
                // Fat-free share is 100 minus fat percent, so the bounds swap: a man aged 25 with
                // fat 12–18 gets 82–88.
                return (100 - n.Max, 100 - n.Min);
            }
            if(code== "MUSCLE")
            {
                    // Example: male ICW 34 gives 34×1.3×0.9 = 39.78 and 34×1.3×1.1 = 48.62.
                    return (n.Min * 1.3f * 0.9f, n.Max * 1.3f * 1.1f);
            }

            return (n.Min, n.Max);
        }
    }
    public class BIANorm
    {
        public string Parameter {  get; set; }
        public string Gender { get; set; }
        public int AgeFrom { get; set; }
        public int AgeTo { get; set; }

        public float Min { get; set; }
        public float Max { get; set; }
    }
}
