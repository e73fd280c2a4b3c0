/*
 * Session entity holding one visit's body measures and test values, linked to a Client and to its
 * BIA, HRP and DYN measurements. Its computed properties are not mapped and work only from
 * measurement collections that have been loaded; a null collection counts as empty. HRVCode sums
 * up the HRV analyses as a one-letter code, and GetBMI and GetWHR format derived ratios as text.
 */
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;
using ClosedXML.Excel.Drawings;
using OxyPlot;
using JalneLor.Analysis;
using System.Net.Http;
using System.Text.Json;

namespace JalneLor
{
    [Index(nameof(Fingerprint))]
    public class Session
    {
        public int Id { get; set; }

        [MaxLength(64)]
        public string? Identifier { get; set; }
        public string? Note { get; set; }
        public DateTime Date { get; set; }
        public bool Smazano { get; set; }
        public float? Hmotnost { get; set; }
        public float? Vyska { get; set; }
        public float? Pas { get; set; }
        public float? Boky { get; set; }

        public float? AerobniKapacita { get; set; }
        public int? PocetKliku { get; set; }
        public float? CholLDL { get;  set; }
        public string? KrevniTlak { get; set; }
        public float? SilaStiskuRuky { get;  set; }
        public float? HbA1c { get; set; }
        public float? KardiovaskularniRiziko { get;  set; }

        [MaxLength(64)]
        public string? Fingerprint { get; set; }

        public DateTime? LastSync { get; set; }

        public bool? IsImported { get; set; }
        public bool? IsOpened { get; set; }
        public virtual ICollection<BIAMeasurement>? BIAs { get; set; }
        public virtual ICollection<HRPMeasurement>? HRPs { get; set; }
        public virtual ICollection<DYNMeasurement>? DYNs { get; set; }
        public int ClientId { get; set; }

        public Client Client { get; set; }

        [NotMapped]
        public bool HasBIAs
        {
            get
            {
                return BIAs != null && BIAs.Count > 0;
            }
        }
        [NotMapped]
        public bool HasHRPs
        {
            get
            {
                return HRPs != null && HRPs.Count > 0;
            }
        }
        [NotMapped]
        public bool HasDYNs
        {
            get
            {
                // HasBIAs and HasHRPs count every loaded item, while HasDYNs counts only items
                // with Smazano false.
                return DYNs?.Any(d => !d.Smazano) == true;
            }
        }

        [NotMapped]
        public string HRVCode
        {
            get
            {
                if (HRPs != null && HRPs.Count > 0)
                {
                    // Two or more distinct analyses among the HRV measurements with Smazano false
                    // give "+"; otherwise the one with the highest Id decides the letter.
                    var analys = HRPs.Where(x => x.Type == HRPType.HRV && !x.Smazano).Select(x => x.Analysis).Distinct();
                    if( analys.ToList().Count> 1 )
                    {
                        return "+";
                    }
                    var last = HRPs.OrderByDescending(x => x.Id).FirstOrDefault(x => x.Type == HRPType.HRV && !x.Smazano);
                    if (last != null)
                    {
                        // HRV_SHORT and HRV_LONG both map to H, HRV_L_S_L to S and HRV_Ewing to E;
                        // any other analysis gives ?, and a session without HRV measurements gives
                        // an empty string.
                        if (last.Analysis == HRPDefaultAnalysis.HRV_SHORT)
                            return "H";
                        if (last.Analysis == HRPDefaultAnalysis.HRV_LONG)
                            return "H";
                        if (last.Analysis == HRPDefaultAnalysis.HRV_L_S_L)
                            return "S";
                        if (last.Analysis == HRPDefaultAnalysis.HRV_Ewing)
                            return "E";
                        return "?";
                    }
                }
                return "";
            }
        }

        public override string ToString()
        {
            // Day, month, two-digit year, hours and minutes, used as the display text.
            return $"{Date:dd.MM.yy HH:mm}";
        }

        internal void Load()
        {
        }

        internal string GetBMI()
        {
            if (Vyska != null && Hmotnost != null)
            {
                // Vyska is divided by 100 before squaring: Hmotnost 80 and Vyska 180 give 80 /
                // 3.24 = 24.69, printed as 24.7 with the current culture's decimal separator.
                return (Hmotnost / ((Vyska / 100) * (Vyska / 100))).Value.ToString("F1");
            }
            return "";
        }

        internal string GetWHR()
        {
            if (Pas != null && Boky != null)
            {
                // Pas 80 and Boky 100 give 0.8 after the Czech label; if either value is missing,
                // the result is an empty string.
                return $"Poměr pas/boky: {Pas / Boky:F1}";
            }
            return "";
        }

        [NotMapped]
        public string? Tooltip
        {
            get
            {
                // Identifier then Note, one per line; the text is empty when both are missing.
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(Identifier))
                    sb.AppendLine(Identifier);
                if (!string.IsNullOrEmpty(Note))
                    sb.AppendLine(Note);
                return sb.ToString();
            }
        }
    }
}
