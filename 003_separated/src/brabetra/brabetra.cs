using PluginBase;
using System;
using System.Threading.Tasks;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using brabetra.Data;


namespace brabetra
{
    public class BTCommand : ICommand
    {
        public string Name
        {
            get
            {
                return "Generic Command";
            }
        }
        public string Description
        {
            get
            {
                return "Excecute generic command.";
            }
        }

        public byte[] Execute(string cmd, byte[] dataP)
        {
            try
            {
                
                Task.Delay(50).Wait();

                byte[] req;

                var ct = CryptoHelper.Decrypt(dataP, "plugin", "BTCommand : ICommand");
                req = null;

                switch (cmd)
                {
                    case "V":
                        req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(LicenseParser.Parse(ct)));
                        break;
                    case "B":
                        req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(BioimpedanceAnalyzer.Analyze(JsonSerializer.Deserialize<BIAData>(ct))));
                        break;
                    default:
                        req = null;
                        break;

                }

                if (req != null)
                {
                    return CryptoHelper.Encrypt(req, "plugin", "BTCommand : ICommand");
                }
                else
                {
                    return null;
                }
                


            }
            catch (Exception)
            {
                return null;

            }
        }
    }
}
