using System.Globalization;
using System.Text.Json;

namespace JalneLor.License
{
    /// <summary>
    /// Licence přístroje BodyTest. Přístroj ji pošle na příkaz '%' jako Base32 text; podpis ověří plug-in
    /// (příkaz "V"). Bez platné licence jsou všechny funkce zakázané.
    /// </summary>
    internal static class Globals
    {
        // Funkce povolené modelem licence (LType.M), po bitech
        private const ushort FeatureBIA = 1 << 0;
        private const ushort FeatureHRV = 1 << 1;
        private const ushort FeatureResearcher = 1 << 2;
        private const ushort FeatureDemo = 1 << 3;

        private const string Aad = "plugin";
        private const string Salt = "BTCommand : ICommand";

        /// <summary>Odpověď plug-inu na "V": verze, model, sériové číslo, chyba (1 podpis, 2 formát).</summary>
        private sealed class LType
        {
            public byte V { get; set; }
            public ushort M { get; set; }
            public uint S { get; set; }
            public byte E { get; set; }
        }

        private sealed record Licence(LType Type, byte[] Blob);

        // Ověřená licence, null = žádná platná
        private static volatile Licence current;

        internal static bool IsValid => current != null;

        /// <summary>
        /// Načte licenci poslanou přístrojem a nechá plug-in ověřit její podpis.
        /// </summary>
        internal static void Load(string text)
        {
            current = null;
            try
            {
                byte[] blob = Crypto.Base32.Decode(text);
                byte[] answer = Plugins.GC.Execute("V", ArrayPack.Encode(blob, Aad, Salt));
                if (answer == null)
                {
                    Errors.Log("Licenci přístroje se nepodařilo ověřit.", silent: true);
                    return;
                }

                LType lic = JsonSerializer.Deserialize<LType>(ArrayPack.Decode(answer, Aad, Salt));
                if (lic == null || lic.E != 0)
                {
                    Errors.Log($"Licence přístroje je neplatná ({(lic?.E == 1 ? "podpis" : "formát")}).", silent: true);
                    return;
                }

                current = new Licence(lic, blob);
            }
            catch (Exception ex)
            {
                Errors.Log("Licence přístroje", ex);
            }
        }

        private static bool Has(ushort feature) => ((current?.Type.M ?? 0) & feature) != 0;

        internal static bool CanBIA() => Has(FeatureBIA);

        internal static bool CanHRV() => Has(FeatureHRV);

        internal static bool IsResearcher() => Has(FeatureResearcher);

        internal static bool IsDEMO() => Has(FeatureDemo);

        internal static string GetSerialNumber() => current?.Type.S.ToString(CultureInfo.InvariantCulture);

        internal static string GetVersionName()
        {
            if (current == null)
                return "BodyTest (bez licence)";
            return "BodyTest" + (IsDEMO() ? " DEMO" : "") + (IsResearcher() ? " Research" : "") + $" (licence v{current.Type.V})";
        }

        /// <summary>
        /// Razítko licence pro měření: Base32 bloku licence z přístroje a času měření (ticks, 8 bajtů).
        /// Bez platné licence null.
        /// </summary>
        internal static string EncodeCurrent(DateTime time)
        {
            Licence lic = current;
            if (lic == null)
                return null;
            return Crypto.Base32.Encode(lic.Blob.Concat(BitConverter.GetBytes(time.Ticks)).ToArray(), false);
        }
    }
}
