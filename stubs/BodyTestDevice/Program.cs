// Stands in for the BodyTest board (alsarex BodyTest: the device that the program reaches over a serial port at
// 115200 Bd). It opens a pseudo-terminal, links its slave at the path given on the command line (the program opens
// it through the FORCECOMPORT setting) and answers the board's commands as the program parses them
// (JalneLor/Device/BTSerial.cs, BTDevice.cs, DeviceTestRunner.cs, BTMonitor.cs):
//   i      → firmware text with "ALSAREX"           u    → battery voltage "6.10 V"
//   %      → licence, Base32 of version, model, serial and a random signature (it fails the plug-in's check)
//   !<n>   → "OK" (a setting; the program reads the answer away)
//   c      → electrode check, "LA\t<Ω>" … "RF\t<Ω>" every 250 ms until x
//   b      → BIA: 7 segments in BiaSegmentName order, lines "<Hz>\t<|Z|>\t<phase °>" at 5/50/500 kHz, a blank line after each
//   P / p  → binary frames every 10 ms: 127 255 128 0, 10 × (ECG hi, lo, PPG hi, lo), packet counter, battery byte
//            (P: ECG and PPG, p: PPG only)
//   x      → stop
// It ends when its parent process goes away. Usage: BodyTestDevice <link-path>
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BodyTestDevice
{
    internal static class Program
    {
        private const double Volts = 6.10;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly object writeLock = new object();
        private static int master;
        private static string licence;
        private static CancellationTokenSource job = new CancellationTokenSource();
        private static PosixSignalRegistration[] signals;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: BodyTestDevice <link-path>");
                return 2;
            }

            master = Native.OpenPty(out string slave);
            var link = new FileInfo(Path.GetFullPath(args[0]));
            if (link.LinkTarget != null)
                link.Delete();
            File.CreateSymbolicLink(link.FullName, slave);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(link.FullName);
            signals = new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT }
                .Select(s => PosixSignalRegistration.Create(s, _ => File.Delete(link.FullName))).ToArray();

            licence = MakeLicence();

            int parent = Native.getppid();
            new Thread(() =>
            {
                while (Native.getppid() == parent)
                    Thread.Sleep(500);
                Environment.Exit(0);
            }) { IsBackground = true }.Start();

            Console.WriteLine($"BodyTest stand-in: {link.FullName} -> {slave}");
            ReadCommands();
            return 0;
        }

        /// <summary>Version 1, model BIA | HRV, serial 24001, then 64 random bytes where the signature belongs.</summary>
        private static string MakeLicence()
        {
            byte[] blob = new byte[71];
            blob[0] = 1;
            BitConverter.GetBytes((ushort)3).CopyTo(blob, 1);
            BitConverter.GetBytes(24001u).CopyTo(blob, 3);
            RandomNumberGenerator.Fill(blob.AsSpan(7));
            return Base32(blob);
        }

        /// <summary>RFC 4648 Base32 without padding.</summary>
        private static string Base32(byte[] data)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
                sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        private static void ReadCommands()
        {
            byte[] buf = new byte[256];
            StringBuilder setting = null;
            while (true)
            {
                int n = (int)Native.read(master, buf, buf.Length);
                if (n <= 0)
                {
                    Thread.Sleep(50);                                   // no one has the port open
                    continue;
                }
                for (int k = 0; k < n; k++)
                {
                    char ch = (char)buf[k];
                    if (setting != null)
                    {
                        if (char.IsDigit(ch))
                        {
                            setting.Append(ch);
                            continue;
                        }
                        Send("OK\r\n");
                        setting = null;
                    }
                    if (ch == '!')
                        setting = new StringBuilder();
                    else
                        Command(ch);
                }
            }
        }

        private static void Command(char ch)
        {
            switch (ch)
            {
                case 'i': Send("ALSAREX BodyTest stand-in FW 1.0\r\n"); break;
                case 'u': Send(Volts.ToString("0.00", Inv) + " V\r\n"); break;
                case '%': Send(licence + "\r\n"); break;
                case 'x': job.Cancel(); break;
                case 'c': Start(ElectrodeCheck); break;
                case 'b': Start(Bia); break;
                case 'P': Start(t => Stream(t, true)); break;
                case 'p': Start(t => Stream(t, false)); break;
            }
        }

        private static void Start(Action<CancellationToken> mode)
        {
            job.Cancel();
            var cts = new CancellationTokenSource();
            job = cts;
            new Thread(() => mode(cts.Token)) { IsBackground = true }.Start();
        }

        private static void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

        /// <summary>One write per line or frame, so the program never reads half of one.</summary>
        private static void Send(byte[] data)
        {
            lock (writeLock)
                Native.write(master, data, data.Length);
        }

        private static void ElectrodeCheck(CancellationToken token)
        {
            var rnd = new Random();
            var contacts = new (string Name, double Ohm)[] { ("LA", 320), ("RA", 335), ("LF", 285), ("RF", 295) };
            while (!token.WaitHandle.WaitOne(250))
                foreach (var (name, ohm) in contacts)
                    Send($"{name}\t{(ohm * (1 + 0.02 * (rnd.NextDouble() - 0.5))).ToString("0.0", Inv)}\r\n");
        }

        private static void Bia(CancellationToken token)
        {
            var segments = Body.MeasureBia();
            foreach (var segment in segments)
            {
                if (token.WaitHandle.WaitOne(500))
                    return;
                foreach (var (hz, z, phase) in segment)
                    Send($"{hz}\t{z.ToString("0.0", Inv)}\t{phase.ToString("0.00", Inv)}\r\n");
                Send("\r\n");
            }
        }

        private static void Stream(CancellationToken token, bool ecg)
        {
            var body = new Body();
            byte[] frame = new byte[46];
            frame[0] = 127; frame[1] = 255; frame[2] = 128; frame[3] = 0;
            frame[45] = (byte)Math.Round(Volts * 30);                  // the program reads volts as byte / 30
            byte counter = 0;
            long sent = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!token.IsCancellationRequested)
            {
                while (sent * 10 <= clock.ElapsedMilliseconds && !token.IsCancellationRequested)
                {
                    for (int s = 0; s < 10; s++)
                    {
                        double t = (sent * 10 + s) / 1000.0;
                        short e = ecg ? body.Ecg(t) : (short)0;
                        short p = body.Ppg(t);
                        frame[4 + 4 * s] = (byte)(e >> 8);
                        frame[5 + 4 * s] = (byte)e;
                        frame[6 + 4 * s] = (byte)(p >> 8);
                        frame[7 + 4 * s] = (byte)p;
                    }
                    frame[44] = counter++;
                    Send(frame);
                    sent++;
                }
                Thread.Sleep(2);
            }
        }
    }

    internal static class Native
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] internal static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] internal static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] internal static extern int getppid();

        /// <summary>Opens a pseudo-terminal in raw mode (no echo, no line editing) and returns its master.</summary>
        internal static int OpenPty(out string slave)
        {
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
            byte[] termios = new byte[256];                             // struct termios, opaque here
            if (tcgetattr(fd, termios) != 0)
                throw new IOException("tcgetattr: errno " + Marshal.GetLastPInvokeError());
            cfmakeraw(termios);
            if (tcsetattr(fd, TCSANOW, termios) != 0)                   // on a master: the slave's settings
                throw new IOException("tcsetattr: errno " + Marshal.GetLastPInvokeError());
            slave = Marshal.PtrToStringAnsi(ptsname(fd));
            return fd;
        }
    }
}
