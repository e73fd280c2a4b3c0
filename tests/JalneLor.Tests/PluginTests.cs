using System.Text;
using System.Text.Json;
using MaterialDesign.Icons;
using Xunit;

namespace JalneLor.Tests
{
    public class PluginTests
    {
        private static JsonElement Verify(byte[] blob)
        {
            Plugins.LoadCommands();
            byte[] answer = Plugins.GC.Execute("V", ArrayPack.Encode(blob, "plugin", "BTCommand : ICommand"));
            return JsonDocument.Parse(Encoding.UTF8.GetString(ArrayPack.Decode(answer, "plugin", "BTCommand : ICommand"))).RootElement;
        }

        [Fact]
        public void LicenceCommandRefusesAWrongSignatureAndAMalformedBlob()
        {
            // version 1, model 3, serial 12345, then 64 bytes of a signature nobody made with the secret
            var blob = new byte[71];
            blob[0] = 1;
            BitConverter.GetBytes((ushort)3).CopyTo(blob, 1);
            BitConverter.GetBytes(12345u).CopyTo(blob, 3);
            new Random(7).NextBytes(blob.AsSpan(7));

            Assert.Equal(1, Verify(blob).GetProperty("E").GetInt32());
            Assert.Equal(2, Verify(blob.Take(20).ToArray()).GetProperty("E").GetInt32());
        }

        [Fact]
        public void IconGivesItsFontName()
        {
            Assert.Equal("bluetooth-off", MaterialIcon.BluetoothOff.ToIconFontString());
        }
    }
}
