using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalneLor.License;

namespace JalneLor.Device
{
    /// <summary>Thrown for runner-level runtime failures.</summary>
    public sealed class DeviceTestException : Exception
    {
        public DeviceTestException(string message) : base(message) { }
    }

    /// <summary>
    /// Headless blocking façade for device integration tests.
    /// Lets a test drive a real BodyTest over BT serial from plain code, without the UI.
    ///
    /// Flow:
    ///   AttachSerial → Info → MeasureAsync → (real data) → Cleanup → Release → DetachSerial
    /// </summary>
    public static class DeviceTestRunner
    {
        /// <summary>True when BTDevice owns an open serial port.</summary>
        public static bool DeviceReady => BTDevice.device != null && BTDevice.device.IsOpen;

        // ─────────────────────────── attach / detach ───────────────────────────

        /// <summary>
        /// Opens the port, validates the BIA device and registers it as
        /// BTDevice.device. Returns the firmware string. Throws DeviceTestException
        /// if the port opens but the board is not a BodyTest.
        /// Retries a couple times when the port cannot be opened.
        /// </summary>
        public static string AttachSerial(string port)
        {
            BTSerial dev = null;
            int attempt = 1;
            // Up to four attempts in all. An IOException on attempts 1–3 waits 2.5 s and retries.
            // The fourth IOException, or any other exception, propagates. The worst case is 7.5 s
            // of waiting.
            while (true)
            {
                try
                {
                    dev = new BTSerial(port, shortTimeout: true);
                    break;
                }
                catch (System.IO.IOException) when (attempt < 4)
                {
                    Thread.Sleep(2500);
                    attempt++;
                }
            }

            // A port that opens but fails identification is released before throwing, so the next
            // attach can open it.
            if (!dev.IsBiaDevice())
            {
                dev.DisposePort();
                throw new DeviceTestException($"Na portu {port} neodpovídá zařízení BodyTest.");
            }

            BTDevice.device = dev;
            BTDevice.Terminated = false;
            return dev.Version;
        }

        public static void DetachSerial()
        {
            // Release runs Cleanup first, so a running measurement is stopped while the port is
            // still open.
            Release();                       // clear BiaFastComplete
            BTDevice.Terminated = true;
            // Dispose errors are ignored. The device reference is cleared either way.
            try { BTDevice.device?.DisposePort(); } catch { }
            BTDevice.device = null;
        }

        // ─────────────────────────── read-only info ───────────────────────────

        public sealed class DeviceInfo
        {
            public string Firmware;
            public float BatteryVolt;
            public int BatteryPct;        // from BTDevice.GetBatteryPrc()
            public string SerialNumber;
            public string Port;
        }

        public static DeviceInfo Info()
        {
            IBTDevice dev = BTDevice.device;
            if (dev == null) return null;
            string sn = null;
            // The serial number is optional. Any failure leaves it null.
            try { sn = Globals.GetSerialNumber(); } catch { }
            return new DeviceInfo
            {
                Firmware = dev.Version,
                BatteryVolt = dev.Battery,
                BatteryPct = BTDevice.GetBatteryPrc(),
                SerialNumber = sn,
                Port = dev.PortName,
            };
        }

        // ─────────────────────────── measurement ───────────────────────────

        /// <summary>
        /// Run the real seven-segment BIA measurement and return the raw impedance spectrum.
        /// Blocks (async) while BTDevice drives the device, with the fast completion flag set.
        ///
        /// Returns one tuple per impedance value: Segment, Frequency, Impedance, PhaseAngle.
        /// </summary>
        public static async Task<(List<(string Segment, int Frequency, double Impedance, double PhaseAngle)> Rows, double WallClockSec)>
            MeasureAsync(CancellationToken ct, IProgress<int> segments = null, double timeoutSec = 15)
        {
            if (!DeviceReady)
                throw new DeviceTestException("Zařízení BodyTest není připojeno.");

            var t0 = DateTime.Now;
            // The flag stays set after a successful return. Only Release or DetachSerial clear it.
            BTDevice.BiaFastComplete = true;

            // Any failure, including cancellation through ct, stops the measurement via Cleanup
            // before rethrowing. The fast flag is left as set.
            try
            {
                // Step 1 — wait for any service exchange to finish, stop streaming and
                // commit the BIA mode in one lock-held block.
                await Task.Run(() =>
                {
                    // Waits at most 100 × 20 ms ≈ 2 s for a service exchange, then continues
                    // anyway.
                    int spin = 0;
                    while (BTDevice.CurrentMode == BoardMode.SERVICE && spin++ < 100) Thread.Sleep(20);
                    // The mode check, the stop and CommitBIA run under one lock, so no other lock
                    // holder can change the mode between them.
                    lock (BTDevice.LockObject)
                    {
                        if (BTDevice.CurrentMode != BoardMode.IDLE)
                        {
                            BTDevice.StopStreamingData();
                            BTDevice.CurrentMode = BoardMode.IDLE;
                        }
                        BTDevice.CommitBIA();
                    }
                }, ct);

                // Step 2 — observe the result. The seven segments stream into
                // BTDevice.measurement as each completes.
                if (BTDevice.CurrentMode != BoardMode.MEASURING_BIA)
                    throw new DeviceTestException("Měření se nepodařilo spustit (chyba spojení se zařízením).");

                // Starts at -1 so the first poll always reports, even with 0 segments.
                int lastSeg = -1;
                while (BTDevice.CurrentMode == BoardMode.MEASURING_BIA)
                {
                    // Polls every 50 ms. Cancelling ct throws here and leads to Cleanup.
                    await Task.Delay(50, ct);
                    int have = BTDevice.measurement?.Segments?.Count ?? 0;
                    if (have != lastSeg) { lastSeg = have; segments?.Report(have); }
                    if (!DeviceReady)
                        throw new DeviceTestException("Spojení se zařízením bylo přerušeno.");
                    if (BTDevice.Error)
                        throw new DeviceTestException("Chyba komunikace se zařízením: " + BTDevice.ErrorMessage);
                    // The timeout counts from t0, so it includes the up-to-2 s service wait in
                    // step 1.
                    if ((DateTime.Now - t0).TotalSeconds > timeoutSec)
                        throw new DeviceTestException($"Zařízení neodpovědělo do {timeoutSec:0} s (přijato {have} ze 7 segmentů).");
                }

                // Any other exit mode, such as IDLE set elsewhere, is treated as an abort by the
                // device.
                if (BTDevice.CurrentMode != BoardMode.COMPLETED_BIA)
                    throw new DeviceTestException("Měření bylo přerušeno zařízením.");

                // The results are taken before the mode returns to IDLE.
                var results = BTDevice.measurement;
                BTDevice.CurrentMode = BoardMode.IDLE;
                // Always reports 7 at the end, whatever count the polls saw.
                segments?.Report(7);

                if (results?.Segments == null || results.Segments.Count == 0)
                    throw new DeviceTestException("Zařízení nedodalo žádná data.");

                var rows = new List<(string, int, double, double)>();
                // Rows follow the enumeration order of Segments, with one row per frequency point.
                foreach (var kv in results.Segments)
                    foreach (var imp in kv.Value)
                        rows.Add((kv.Key.ToString(), imp.Frequency, imp.Impedance, imp.PhaseAngle));

                return (rows, (DateTime.Now - t0).TotalSeconds);
            }
            catch
            {
                Cleanup();
                throw;
            }
        }

        // ─────────────────────────── cleanup ───────────────────────────

        /// <summary>Stops a running or completed BIA measurement and returns to IDLE. Safe to call repeatedly.</summary>
        public static void Cleanup()
        {
            try
            {
                // Only the two BIA modes are touched. SERVICE and IDLE are left alone, so repeated
                // calls do nothing after the first.
                if (BTDevice.CurrentMode == BoardMode.MEASURING_BIA ||
                    BTDevice.CurrentMode == BoardMode.COMPLETED_BIA)
                {
                    lock (BTDevice.LockObject)
                    {
                        BTDevice.StopStreamingData();
                        BTDevice.CurrentMode = BoardMode.IDLE;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so Cleanup inside a catch cannot replace the
                // original exception.
                Errors.Log("DeviceTestRunner.Cleanup", ex, false);
            }
        }

        /// <summary>Clear the fast-complete flag after a test. Keeps the device open for the next one.</summary>
        public static void Release()
        {
            // The measurement is stopped before the flag is cleared.
            Cleanup();
            BTDevice.BiaFastComplete = false;
        }
    }
}
