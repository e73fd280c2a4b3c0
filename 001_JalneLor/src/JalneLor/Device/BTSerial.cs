using System;
using System.Globalization;
using System.Runtime;
using System.Threading.Tasks;
using System.IO.Ports;
namespace JalneLor.Device
{
    /// <summary>
    /// Légká třída starající se o sériovou komunikaci s naším BT držákem
    /// </summary>
    public class BTSerial : System.IO.Ports.SerialPort, IBTDevice
    {
        /// <summary>
        /// Verze firmware
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Napětí na baterii 
        /// </summary>
        public float Battery { get; set; }    

        /// <summary>
        /// Kostruktor - Otevření portu a prvotní komuinikace
        /// </summary>
        /// <param name="port"> Sériový port</param>
        public BTSerial(string port, bool shortTimeout = false) : base (port, 115200)
        {                     
            // Commands and replies are single-byte text.
            this.Encoding = System.Text.Encoding.ASCII;
            // When shortTimeout is not set, the SerialPort default timeouts apply.
            if (shortTimeout)
            {
                this.ReadTimeout = 100;
                this.WriteTimeout = 100;
            }
            // Open stays outside the try. If it throws, no port is held and there is nothing to
            // close.
            this.Open();
            try
            {
            this.WriteLine("x");                                                           //Posílám Esc pro probuzení zařízení a ukončení MODE RAW WAVE
            Task.Delay(100).Wait();                                                       // Vyčkám a počkám až se zařízení probudí
            this.DiscardInBuffer();
            this.DiscardOutBuffer();                                                      // Vymažu input buffer, pokud tam zbyla informace o mode ukončení.
            this.Handshake = Handshake.None;
            this.WriteLine("x");                                                           //Posílám Esc pro probuzení zařízení a ukončení MODE RAW WAVE
            Task.Delay(200).Wait();                                                       // Vyčkám a počkám až se zařízení probudí
            // The wake-up reply is read and thrown away so it cannot be taken as the answer to the
            // next command.
            this.ReadExisting();
            this.DiscardInBuffer();
            }
            catch
            {
                // Any failure after opening releases the port before rethrowing, so a later
                // attempt can open it again.
                this.Close();
                throw;
            }
        }    
        /// <summary>
        /// Best effort: the port may already be gone, so the "x" and the close each swallow their
        /// own errors.
        /// </summary>
        public void DisposePort()
        {
            try
            {
                WriteLine("x");
            }
            catch { }
            try
            {
                this.Close();
                this.Dispose();
            }
            catch { }
        }
        public bool GetVoltage()
        {
            try
            {
                this.DiscardInBuffer();
                this.WriteLine("u");            
                // Polls until more than 3 bytes are waiting, for at most 200 rounds. The extra 10
                // ms below lets the rest of the reply arrive.
                for (int i = 0; i < 200; i++)                                      //Vyčkám maximálně 200 ms na odpověď
                {
                    if (this.BytesToRead > 3)
                        break;
                    Task.Delay(1).Wait();                                             //Delám to takhle místo Sleepu protože bez potřeby se Bluetootn moc hlášek nestihne přenést!
                }
                Task.Delay(10).Wait();
                float bat;
                // Only the first space-separated token is parsed, with "." as the decimal point. A
                // reply starting "3.92 " gives 3.92. If parsing fails, bat is 0.
                float.TryParse(this.ReadExisting().Trim().Split(' ')[0], NumberStyles.Any, new CultureInfo("en-US").NumberFormat, out bat);
                Battery = bat;
                // A zero or negative reading counts as no answer.
                if (Battery > 0)
                    return true;
                else
                    return false;
            }
            catch {  return false; }
        }

        /// <summary>
        /// Zkontroluji zda je připojené BIA zřízení. Při správném připojeném zařízení načtu i Firmware a stav baterie
        /// </summary>
        /// <returns></returns>
        public bool IsBiaDevice()
        {
            try
            {
                Task.Delay(500).Wait();                                                       // Vyčkám a počkám až se zařízení probudí
                ReadExisting();
                WriteLine("i");                                                              //Požádám o verzi FW a naèítám stav baterie pro aktivitu BT
                Task.Delay(500).Wait();
                string text = ReadExisting().Trim();
                // The device is identified only by this marker substring in the "i" reply. On a
                // match, the whole trimmed reply becomes Version.
                if (text.Contains("ALSAREX")) //Podle verze firmwaru mohu ovìøit že je zapojeno správné BIA zaøízení
                {
                    WriteLine("u");
                    Task.Delay(500).Wait();
                    float bat;
                    float.TryParse(this.ReadExisting().Trim().Split(' ')[0], NumberStyles.Any, new CultureInfo("en-US").NumberFormat, out bat);
                    Battery = bat;
                    Version = text;
                    return true;
                }
                else return false;
            }
            catch { return false; }
        }

        #region IBTDevice explicit implementation
        // Explicit interface impl delegates to SerialPort base members with the same
        // signatures.
        string IBTDevice.PortName { get => base.PortName; set => base.PortName = value; }
        bool IBTDevice.IsOpen => base.IsOpen;
        /// <summary>
        /// This includes bytes already pulled into readBuffer but not yet returned by ReadByte.
        /// Without them, callers would see fewer bytes than are available.
        /// </summary>
        int IBTDevice.BytesToRead => readCount - readPos + base.BytesToRead;

        // ReadByte vrací byty z bufferu, který plní jedno čtení všeho, co port má: čtení po jednom bytu trvá
        // na Linuxu ~1 ms a stream (4,6 kB/s) by nestíhal. Každý konec streamu volá DiscardInBuffer, ten ho vyprázdní.
        private readonly byte[] readBuffer = new byte[4096];
        private int readPos, readCount;

        void IBTDevice.Open()                  => base.Open();
        int IBTDevice.ReadByte()
        {
            if (readPos >= readCount)
            {
                // Reads everything the driver holds in one call, clamped to 1..4096. With nothing
                // waiting, it blocks for one byte until ReadTimeout.
                readCount = base.Read(readBuffer, 0, Math.Clamp(base.BytesToRead, 1, readBuffer.Length));
                readPos = 0;
            }
            // Read returns at least one byte or throws, so readCount is above readPos here.
            return readBuffer[readPos++];
        }
        /// <summary>
        /// These read the port directly. Bytes already moved into readBuffer come back only through
        /// ReadByte.
        /// </summary>
        string IBTDevice.ReadExisting()        => base.ReadExisting();
        string IBTDevice.ReadLine()            => base.ReadLine();
        void IBTDevice.WriteLine(string text)  => base.WriteLine(text);
        void IBTDevice.Write(string command)   => base.Write(command);
        void IBTDevice.DiscardInBuffer()
        {
            // Drops the local bytes together with the driver's, so a new stream never starts with
            // leftovers.
            readPos = readCount = 0;
            base.DiscardInBuffer();
        }
        void IBTDevice.DiscardOutBuffer()      => base.DiscardOutBuffer();
        #endregion
    }
}
