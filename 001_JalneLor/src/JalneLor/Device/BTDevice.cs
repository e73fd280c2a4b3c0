/*
 * Keeps the static state for one serial body-measurement device and an optional BLE ECG strap, and
 * runs one background loop that parses what the device sends according to CurrentMode. Each start
 * method prepares buffers, recorders or result containers, sets CurrentMode and only then writes
 * the device command, so the loop already knows how to read the reply. The BIA and electrode-check
 * starts also stop any running stream first. Streamed samples land in fixed-size StreamBuffer
 * previews, which the Get...Preview methods reduce to plot points and some signal flags, and in
 * StreamRecorders while IsRecording is set. Errors and the LastData timestamp are published in
 * static fields that the monitor timer reads to decide when to drop the device.
 */
namespace JalneLor.Device
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO.Packaging;
    using System.Threading;
    using System.Threading.Tasks;
    using JalneLor.Device.DynProto;
    using JalneLor.Model;
    using JalneLor.Updater;
    using OxyPlot;

    internal class BTDevice
    {
        public const int MaxADC = 2047;
        public const int SampleRate = 1000;
        /// <summary>
        /// Holds 4000 samples, which is 4 s at 1000 samples/s; the ECG and PPG previews keep this
        /// many samples and the preview loops walk all of them.
        /// </summary>
        private const int PreviewSize = 4000; // 4s
        /// <summary>
        /// GetDynPreview plots only the first 400 PPG samples, one point per sample.
        /// </summary>
        private const int PreviewSizeDyn = 8 * 50;
        /// <summary>
        /// The averaging loops add data[i] through data[i + 4] by hand, so they assume this value
        /// is 5 and that PreviewSize divides by it: 4000 / 5 gives the 800 points of each display
        /// array.
        /// </summary>
        private const int SubSample = 5; // For display only

        public const int LivePreviewSize = 8000; // Size of live buffer

        /// <summary>
        /// True when a Polar-only session is connected and no body device is in use.
        /// </summary>
        public static bool PolarOnly
        {
            // The processing loop checks this so it can keep running on BLE data when no serial
            // bytes can arrive.
            get { return !IsReady && bleEcgDevice?.IsConnected == true; }
        }

        /// <summary>
        /// Averages each run of 5 consecutive samples into one point, so samples 1, 2, 3, 4, 5 at
        /// indices 0–4 become (0 s, 3). It then sets HasECGsignal from the peak-to-peak range of
        /// those points. The returned array is the shared previewECGd, which the next call
        /// overwrites in place.
        /// </summary>
        public static IEnumerable<DataPoint> GetECGPreview(HRVPlacement placement)
        {

            double[] data = previewECG.GetBuffer();
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < PreviewSize; i += SubSample)
            {
                previewECGd[i / SubSample] = new DataPoint(i * 0.001, (data[i] + data[i + 1] + data[i + 2] + data[i + 3] +  data[i + 4]) / SubSample);
                min = Math.Min(min, previewECGd[i / SubSample].Y);
                max = Math.Max(max, previewECGd[i / SubSample].Y);
            }

            double amp = max - min;

            // Hand placement accepts a smaller swing: the range must strictly exceed 0.01 there,
            // and 0.05 for every other placement.
            var limit = placement == HRVPlacement.Hands ? 0.01 : 0.05;

            HasECGsignal = amp > limit;

            // The ECG, PPG and Dyn previews each recompute this from both buffers, so it reflects
            // whichever of them ran last.
            HasPoorConnection = previewECG.HasPoorQuality || previewPPG.HasPoorQuality;
            return previewECGd;
        }

        /// <summary>
        /// Uses the same 5-sample averaging as the ECG preview and reads previewPPG2 when filtered
        /// is set. Invert flips the sign of each point, which leaves the max − min range, and so
        /// HasPPGsignal, unchanged.
        /// </summary>
        public static IEnumerable<DataPoint> GetPPGPreview(HRVPlacement placement, bool filtered = false, bool invert = false)
        {
            double[] data = filtered ? previewPPG2.GetBuffer() : previewPPG.GetBuffer();
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < PreviewSize; i += SubSample)
            {
                previewPPGd[i / SubSample] = new DataPoint(i * 0.001, (invert ? -1 : 1) * (data[i] + data[i + 1] + data[i + 2] + data[i + 3] + data[i + 4]) / SubSample);
                min = Math.Min(min, previewPPGd[i / SubSample].Y);
                max = Math.Max(max, previewPPGd[i / SubSample].Y);
            }

            HasPPGsignal = max - min > 0.05;

            HasPoorConnection = previewECG.HasPoorQuality || previewPPG.HasPoorQuality;

            return previewPPGd;
        }


        /// <summary>
        /// Plots the first PreviewSizeDyn samples of previewPPG without averaging, with x running
        /// from 0 to 0.399 s, and returns the shared previewDyn array.
        /// </summary>
        public static IEnumerable<DataPoint> GetDynPreview(HRVPlacement placement)
        {
            double[] data = previewPPG.GetBuffer();
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < PreviewSizeDyn; i ++)
            {
                previewDyn[i] = new DataPoint(i * 0.001, data[i]);
                min = Math.Min(min, previewDyn[i].Y);
                max = Math.Max(max, previewDyn[i].Y);
            }

            HasPPGsignal = max - min > 0.05;

            HasPoorConnection = previewECG.HasPoorQuality || previewPPG.HasPoorQuality;

            return previewDyn;
        }

        /// <summary>
        /// Decodes 11-bit words carried as pulses in the PPG buffer. A run of 5–7 samples below the
        /// limit marks the start of a word. After that, one bit is sampled every 12 samples, least
        /// significant bit first, and a low sample means 1. Each word becomes a point at the time
        /// of its last bit, with its value multiplied by 100.
        /// </summary>
        public static IEnumerable<DataPoint> GetForcePreview(bool invert = false)
        {
            // When invert is set, the array returned by GetBuffer is negated element by element
            // before decoding, so the below-limit tests see the flipped signal.
            double[] data = previewPPG.GetBuffer();

            // Invert
            if (invert)
            {
                for (int i = 0; i < PreviewSize; i++)
                    data[i] = -data[i];
            }

            List<DataPoint> results = new List<DataPoint>();
            // Both the start-marker run and each data bit count a sample as low only when it is
            // strictly below −0.1.
            double limit = -0.1;

            int pulse = 0;

            bool blockDetect = false;
            int x = 0;
            int counter = 0;
            for (int i = 0; i < PreviewSize; i++)
            {
                if (blockDetect)
                {
                    int val = data[i] < limit ? 1 : 0;
                    x = x | (val << counter);
                    i = i + 11; // vzorkovaci obdobi 12ms pro pulsni delku 2.5ms => preskocim 11 prvku a v 12. nastavam -(0.001*i) = -0.1634 je pulzni omezeni
                    // The skip of 11 plus the loop's own increment puts the bits 12 samples apart.
                    // Counter runs from 0 to 10, so a word has 11 bits: low samples at bits 0 and
                    // 3 give x = 1 + 8 = 9, which is later plotted as 900.
                    if (counter++ == 10)
                    {
                        blockDetect = false;
                        counter = 0;

                        results.Add(new DataPoint(i * 0.001, x));

                        x = 0;
                    }
                }
                else
                {
                    // Pulse counts consecutive low samples. A run that ends outside 5–7 samples,
                    // or ends at index 10 or earlier, is discarded.
                    if (data[i] < limit)
                    {
                        pulse++;
                    }
                    else if (pulse >= 5 && pulse <= 7 && i > 10)
                    {
                        pulse = 0;
                        // A jump of 9 plus the loop increment puts the first bit 10 samples after
                        // the marker ends. If that position falls within the last 150 samples,
                        // decoding stops, because 11 bits at 12-sample spacing need 132 samples.
                        i = i + 9; // Data line starts ~ 10ms later than range detect :-)
                        if (i > PreviewSize - 150)
                            break;
                        blockDetect = true;
                    }
                    else
                        pulse = 0;
                }
            }

            for (int i = 0; i < results.Count; i++)
                results[i] = new DataPoint(results[i].X, results[i].Y * 100);

            return results;
        }

        /// <summary>
        /// RunContinuousElectrodeCheck and GoIdle hold this lock. The monitor's timer tick enters
        /// it with TryEnter, so the tick skips itself rather than touching the device while either
        /// of them runs.
        /// </summary>
        internal static object LockObject = new object();

        /// <summary>
        /// Null means no serial device. IsReady and PolarOnly read it, and the monitor assigns it
        /// after a successful probe and clears it after errors or silence.
        /// </summary>
        internal static IBTDevice device = null;

        /// <summary>
        /// Optional BLE Polar H10 ECG source. Independent of <see cref="device"/>.
        /// </summary>
        public static PolarH10Adapter bleEcgDevice = null;

        /// <summary>
        /// Current board mode
        /// </summary>
        internal static volatile BoardMode CurrentMode = BoardMode.IDLE;

        /// <summary>
        /// Data arrived in approx 20s?
        /// </summary>
        internal static volatile bool BiaFastComplete = false;

        /// <summary>
        /// Last time we received some data (any data)
        /// </summary>
        internal static DateTime LastData = DateTime.Now;

        /// <summary>
        /// Last time we saw some bad impedance in H-BIA mode
        /// </summary>
        internal static DateTime LastBadImpedance = DateTime.Now;

        /// <summary>
        /// Internal error detected, clean up. "last breath" method..
        /// </summary>
        internal static bool Error = false;

        /// <summary>
        /// Stop all threads, cleanup for application close
        /// </summary>
        internal static volatile bool Terminated = false;

        /// <summary>
        /// Description for error detected
        /// </summary>
        internal static string ErrorMessage = "";

        /// <summary>
        /// While packetPosition is negative, the loop compares incoming bytes with
        /// startSeq[-packetPosition]. Starting at −4, it checks index 4, then 3, 2 and 1; index 0
        /// is never compared.
        /// </summary>
        internal static readonly byte[] startSeq = { 0, 0, 128, 255, 127 };

        /// <summary>
        /// Read once when the type is initialised; only the exact string "true" selects the second
        /// voltage table in GetBatteryPrc.
        /// </summary>
        internal static bool NiMH = (DBSettings.GetKey("NIMH") ?? "false") == "true";

        /// <summary>
        /// Null until the first electrode check, which replaces it with an empty dictionary; the
        /// loop then keeps only the latest value for each segment.
        /// </summary>
        public static Dictionary<BiaSegmentName, float> ImpedanceCheck = null;

        public static Task DataLoopTask = null;

        public static StreamBuffer previewECG = new StreamBuffer(PreviewSize, true);
        public static StreamBuffer previewECGraw = new StreamBuffer(LivePreviewSize, false);
        public static StreamBuffer previewPPG = new StreamBuffer(PreviewSize, false);
        /// <summary>
        /// previewPPG2 receives the same PPG samples as previewPPG and is read by GetPPGPreview
        /// when filtered is set. previewECGraw takes the same ECG samples as previewECG but keeps
        /// LivePreviewSize of them.
        /// </summary>
        public static StreamBuffer previewPPG2 = new StreamBuffer(PreviewSize, 0.1, 45);

        public static StreamRecorder recordECG = null;
        public static StreamRecorder recordPPG = null;

        /// <summary>
        /// Display arrays that the preview methods fill and return; callers receive these same
        /// instances, which the next call overwrites.
        /// </summary>
        public static DataPoint[] previewECGd = new DataPoint[PreviewSize / SubSample];
        public static DataPoint[] previewPPGd = new DataPoint[PreviewSize / SubSample];

        public static DataPoint[] previewDyn = new DataPoint[PreviewSizeDyn];

        public static bool HasPPGsignal = false;
        public static bool HasECGsignal = false;
        public static bool HasPoorConnection = false;

        public static volatile bool IsRecording = false;

        /// <summary>
        /// BIA sweep state: rows accumulate in currentData and move into measurement under
        /// currentSegment when the device sends a blank line.
        /// </summary>
        internal static BiaSegmentName currentSegment;
        internal static List<BiaImpedance> currentData;
        /// <summary>
        /// Negative values are positions in the header match; 0–41 index the payload bytes, and 42
        /// is where the closing byte is expected.
        /// </summary>
        internal static int packetPosition;

        internal static BIAData measurement;

        public static readonly DynStreamDecoder DynDecoder = new DynStreamDecoder();

        public static bool IsReady => device != null;

        /// <summary>
        /// Holds LockObject throughout, stops any stream and installs a fresh ImpedanceCheck. It
        /// sets the mode before the first "c" command so replies are parsed, starts the loop, and
        /// repeats the command after 100 ms. Returns (true, "OK"), or (false, message) on failure;
        /// a failure also sets Error, which makes the monitor drop the device on its next tick.
        /// </summary>
        public static (bool, string) RunContinuousElectrodeCheck()
        {
            lock (LockObject)
            {
                LastBadImpedance = DateTime.Now;
                StopStreamingData();
                try
                {
                    ImpedanceCheck = new Dictionary<BiaSegmentName, float>();
                    // preload
                    CurrentMode = BoardMode.STREAMING_EL_CHECK;
                    device.Write("c\n");

                    StartProcessingLoop();

                    Thread.Sleep(100);
                    device.Write("c\n");
                    return (true, "OK");
                }
                catch (Exception ex)
                {
                    Errors.Log("RunContinuousElectrodeCheck", ex);
                    Error = true;
                    ErrorMessage = ex.ToString();
                    CurrentMode = BoardMode.IDLE;
                    return (false, ex.Message);
                }
            }
        }

        /// <summary>
        /// The segment state and measurement are prepared before CurrentMode switches, because the
        /// loop starts filling currentData as soon as it sees MEASURING_BIA.
        /// </summary>
        public static void CommitBIA()
        {
            try
            {
                StopStreamingData();
                StartProcessingLoop();
                //preload
                currentSegment = BiaSegmentName.LeftArm;
                currentData = new List<BiaImpedance>();
                // Segments starts empty and is filled by the loop; Klipy is true only when the
                // KLIPY setting is exactly "true".
                measurement = new BIAData() { Time = DateTime.Now, Segments = new Dictionary<BiaSegmentName, List<BiaImpedance>>(), Klipy = DBSettings.GetKey("KLIPY") == "true" };

                // The 100 ms wait and the discard drop input left from earlier traffic, so stale
                // lines are not taken as sweep rows. The mode is set before "b" is written so that
                // no reply is missed.
                Task.Delay(100).Wait();
                device.DiscardInBuffer();
                CurrentMode = BoardMode.MEASURING_BIA;
                device.Write("b");
            }
            catch (Exception ex)
            {
                // Unlike the electrode check, a failure here only returns to IDLE and does not set
                // Error.
                Errors.Log("Chyba spojení: BIA\n", ex);
                CurrentMode = BoardMode.IDLE;
            }
        }

        /// <summary>
        /// PPG placement sends "p" and every other placement sends "P". With a body device, input
        /// is drained around the command and the header match is reset. Without one, only the
        /// recorders, mode and loop are set up, and ECG comes from the BLE strap.
        /// </summary>
        public static void Stream_Start_ECG_PPG(HRVPlacement streamType = HRVPlacement.All)
        {
            if (IsReady)
            {
                string mode = streamType == HRVPlacement.PPG ? "p" : "P";
                bleEcgDevice?.newEcgData.Clear();
                recordECG = new StreamRecorder();
                recordPPG = new StreamRecorder();
                Task.Delay(100).Wait();
                device?.DiscardInBuffer();
                CurrentMode = BoardMode.STREAMING_PPG_ECG;
                device?.Write(mode);
                // Restarts header matching at index 4. The second wait and discard drop whatever
                // arrived in the first 100 ms after the command, so parsing begins at a fresh
                // header.
                packetPosition = -startSeq.Length + 1;
                Task.Delay(100).Wait();
                device?.DiscardInBuffer();
                StartProcessingLoop();
            }
            else // Polar-only: body device is out; ECG comes from the H10, no PPG body stream.
            {
                bleEcgDevice?.newEcgData.Clear();
                recordECG = new StreamRecorder();
                recordPPG = new StreamRecorder();
                CurrentMode = BoardMode.STREAMING_PPG_ECG;
                StartProcessingLoop();
            }
        }

        /// <summary>
        /// Follows the same sequence as the ECG/PPG start but sends "p" and creates only the PPG
        /// recorder; without a body device it does nothing.
        /// </summary>
        public static void Stream_Start_DYN()
        {
            if (IsReady)
            {
                recordPPG = new StreamRecorder();
                Task.Delay(100).Wait();
                device?.DiscardInBuffer();
                CurrentMode = BoardMode.STREAMING_DYN;
                device?.Write("p");
                packetPosition = -startSeq.Length + 1;
                Task.Delay(100).Wait();
                device?.DiscardInBuffer();
                StartProcessingLoop();
            }
        }
        
        /// <summary>
        /// Starts the background task only when none is running, so repeated calls while streaming
        /// reuse the existing loop. The loop polls until Terminated. It dispatches on CurrentMode
        /// whenever serial bytes are waiting, or on every pass in a Polar-only session, and sleeps
        /// 1 ms otherwise.
        /// </summary>
        internal static void StartProcessingLoop()
        {
            if (DataLoopTask == null || DataLoopTask.IsCompleted)
            {
                DataLoopTask = Task.Run(() =>
                {
                    // One packet carries 10 ECG and 10 PPG samples. Each buffer is refilled in
                    // place and handed whole to the previews and recorders when the closing byte
                    // arrives.
                    int[] recordPPGbuff = new int[10];
                    int[] recordECGbuff = new int[10];
                    // Counter receives the packet's battery byte and extTrigger its trigger byte;
                    // the trigger is passed to the recorders with each packet's samples.
                    int counter = 0;
                    int extTrigger = 0;

                    try
                    {
                        while (!Terminated)
                        {
                            if (PolarOnly || (device != null && device.IsOpen && device.BytesToRead > 0))
                            {

                                switch (CurrentMode)
                                {
                                    case BoardMode.STREAMING_PPG_ECG:
                                    case BoardMode.STREAMING_DYN:


                                        // ECG only - read from OOB
                                        if (CurrentMode != BoardMode.STREAMING_DYN && bleEcgDevice?.IsConnected == true)
                                        {
                                            LastData = DateTime.Now;
                                            while (bleEcgDevice.newEcgData.Count > 0)
                                            {
                                                if (bleEcgDevice.newEcgData.TryDequeue(out int[] data))
                                                {
                                                    previewECG.AddSamples(data);
                                                    previewECGraw.AddSamples(data);
                                                    if (IsRecording)
                                                        recordECG.AddSamples(data);
                                                }
                                            }
                                        }

            if (PolarOnly) break;   // Polar-only session: no body stream to parse

                                        int bx = -1;
                                        try
                                        {
                                            bx = device.ReadByte();
                                            LastData = DateTime.Now;
                                        }
                                        catch
                                        {
                                        }

                                        if (bx < 0)
                                            break;

                                        if (packetPosition < 0)
                                        {
                                            // A matching byte advances the match; any other byte
                                            // restarts it at index 4 without testing that byte
                                            // again.
                                            if (bx == startSeq[-packetPosition])
                                            {
                                                packetPosition++;
                                                break;
                                            }
                                            else
                                            {
                                                packetPosition = -startSeq.Length + 1;
                                                break;
                                            }
                                        }

                                        // Payload bytes are big-endian pairs alternating between
                                        // ECG and PPG: positions 0–1 fill ECG[0], 2–3 fill PPG[0],
                                        // 4–5 fill ECG[1], and so on up to 38–39 for PPG[9]. For
                                        // example, position 6 gives poscorr 3, which is odd and so
                                        // means PPG, at index 1; as an even position it carries
                                        // the high byte, so recordPPGbuff[1] = bx << 8.
                                        int poscorr = packetPosition / 2;
                                        bool hiLoSecond = (poscorr & 1) == 0;
                                        bool hiLoFirst = (packetPosition & 1) == 0;

                                        if (poscorr < 20)
                                        {
                                            int poscorr2 = poscorr / 2;

                                            if (hiLoSecond)
                                            {
                                                if (hiLoFirst)
                                                    recordECGbuff[poscorr2] = bx << 8;
                                                else
                                                    recordECGbuff[poscorr2] |= bx;
                                            }
                                            else
                                            {
                                                if (hiLoFirst)
                                                    recordPPGbuff[poscorr2] = bx << 8;
                                                else
                                                    recordPPGbuff[poscorr2] |= bx;
                                            }

                                            packetPosition++;
                                        }
                                        else if (poscorr == 20)
                                        {
                                            // Battery packet. Packet on EVEN pos : NEW ecg PACKET!
                                            if (hiLoFirst)
                                            {
                                                extTrigger = bx;
                                            }
                                            else
                                            {
                                                counter = bx;
                                            }
                                            packetPosition++;
                                            break;
                                        }
                                        else
                                        {
                                            // Position 42 must hold 127 for the packet to be
                                            // accepted; any other byte leaves its samples
                                            // unpublished and restarts the header match.
                                            if (bx == 127)
                                            {
                                                // Body-device ECG samples reach the previews only
                                                // outside STREAMING_DYN and only while no BLE strap
                                                // is connected; when a strap is connected, its
                                                // samples fill the previews instead.
                                                if (CurrentMode != BoardMode.STREAMING_DYN)
                                                {
                                                    // With a live Polar, the body ECG sample is omitted
                                                    // and this packet carries no ECG data.
                                                    if (bleEcgDevice?.IsConnected != true)
                                                    {
                                                        previewECG.AddSamples(recordECGbuff);
                                                        previewECGraw.AddSamples(recordECGbuff);
                                                    }
                                                }
                                                previewPPG.AddSamples(recordPPGbuff);
                                                previewPPG2.AddSamples(recordPPGbuff);

                                                if (CurrentMode == BoardMode.STREAMING_DYN)
                                                    DynDecoder.Feed(recordPPGbuff, 10);

                                                if (IsRecording)
                                                {
                                                    if (CurrentMode != BoardMode.STREAMING_DYN)
                                                        if (bleEcgDevice?.IsConnected != true)
                                                            recordECG.AddSamples(recordECGbuff, extTrigger);
                                                    recordPPG.AddSamples(recordPPGbuff, extTrigger);
                                                }

                                                // Restarting one step past the normal reset treats
                                                // the closing byte just read as already matching the
                                                // first header byte compared.
                                                packetPosition = -startSeq.Length + 2;

                                                // update battery
                                                device.Battery = (counter * 100f / 3f) / 1000; //in volts
                                                // Voltage is byte × 100 / 3 / 1000, so a battery
                                                // byte of 180 sets 6.0 V before the byte is cleared.
                                                counter = 0;
                                            }
                                            else
                                            {
                                                packetPosition = -startSeq.Length + 1;
                                            }
                                        }
                                        break;

                                    case BoardMode.STREAMING_EL_CHECK:
                                        // Each line is a tab-separated segment code and value. The
                                        // codes LA, RA, LF and RF map to the four limb segments
                                        // and other codes are ignored. The value must be an
                                        // unsigned decimal in invariant culture.
                                        string answ = device.ReadLine().Trim();
                                        LastData = DateTime.Now;
                                        if (answ != "")
                                        {
                                            string[] parts = answ.Split('\t');
                                            if (parts.Length > 1)
                                            {
                                                var sg = parts[0];
                                                var sgv = parts[1];
                                                BiaSegmentName? seg = sg switch
                                                {
                                                    "LA" => BiaSegmentName.LeftArm,
                                                    "RA" => BiaSegmentName.RightArm,
                                                    "LF" => BiaSegmentName.LeftLeg,
                                                    "RF" => BiaSegmentName.RightLeg,
                                                    _ => null,
                                                };

                                                if (seg.HasValue && float.TryParse(sgv.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float newv))
                                                {
                                                    ImpedanceCheck[seg.Value] = newv;
                                                }
                                            }
                                        }
                                        break;

                                    case BoardMode.MEASURING_BIA:
                                        // A non-empty line is a sweep row of frequency, magnitude
                                        // and phase separated by tabs. Rows with fewer fields, an
                                        // unparsable number or a frequency that truncates to 0 are
                                        // dropped, and a NaN phase is stored as 0.
                                        string ansm = device.ReadLine()?.Trim();

                                        if (!string.IsNullOrEmpty(ansm))
                                        {
                                            LastData = DateTime.Now;
                                            string[] parts = ansm.Split('\t');
                                            if (parts.Length > 2)
                                            {
                                                var freqText = parts[0];
                                                var magnitudeText = parts[1];
                                                var phaseText = parts[2];

                                                if (float.TryParse(
                                                        freqText.Trim(),
                                                        NumberStyles.AllowDecimalPoint,
                                                        CultureInfo.InvariantCulture,
                                                        out float frq) &&
                                                    float.TryParse(
                                                        magnitudeText.Trim(),
                                                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                                        CultureInfo.InvariantCulture,
                                                        out float magn) &&
                                                    float.TryParse(
                                                        phaseText.Trim(),
                                                        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                                        CultureInfo.InvariantCulture,
                                                        out float phase) &&
                                                    (int)frq != 0)
                                                {
                                                    currentData.Add(new BiaImpedance { Frequency = (int)frq, Impedance = magn, PhaseAngle = float.IsNaN(phase) ? 0 : phase });
                                                }
                                            }

                                        }
                                        else
                                        {
                                            // jeste je co v ceste
                                            if (currentData.Count > 0 && currentSegment != BiaSegmentName.WholeBodyR)
                                            {
                                                // A blank line ends a segment: its rows are stored
                                                // and currentSegment moves to the next enum value.
                                                // Blank lines with no rows pending are ignored, and
                                                // storing the same segment twice would make
                                                // Dictionary.Add throw and end the loop.
                                                measurement.Segments.Add(currentSegment, currentData);
                                                currentData = new List<BiaImpedance>();
                                                currentSegment++;
                                            }
                                            else if (currentData.Count > 0)
                                            {
                                                // WholeBodyR is the last segment. After storing it,
                                                // the loop waits 16 s unless BiaFastComplete is set,
                                                // then reports COMPLETED_BIA.
                                                measurement.Segments.Add(currentSegment, currentData);
                                                currentData = new List<BiaImpedance>();

                                                if (!BiaFastComplete)
                                                    Task.Delay(16000).Wait();

                                                CurrentMode = BoardMode.COMPLETED_BIA;
                                            }
                                        }
                                        break;

                                    default:
                                        Task.Delay(1).Wait();
                                        break;
                                }
                            }
                            else
                            {
                                Task.Delay(1).Wait();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the loop. Error and ErrorMessage are set for the
                        // monitor, and nulling DataLoopTask lets the next start create a new loop.
                        Error = true;
                        ErrorMessage = "ProcessingLoop (" + CurrentMode.ToString() + "): " + ex.ToString();
                        DataLoopTask = null;
                    }
                });
            }
        }

        public void GoIdle()
        {
            lock (LockObject)
            {
                StopStreamingData();
                CurrentMode = BoardMode.IDLE;
            }
        }

        /// <summary>
        /// Stops recording, sends "x", drains input and output after 100 ms, then sets IDLE and the
        /// init flag of the ECG and PPG previews. With no open device, nothing but IsRecording
        /// changes, not even CurrentMode; an exception sets Error.
        /// </summary>
        public static void StopStreamingData()
        {
            try
            {
                IsRecording = false;
                if (device != null && device.IsOpen)
                {
                    device.Write("x");

                    Task.Delay(100).Wait();
                    device.ReadExisting();
                    device.DiscardInBuffer();
                    device.DiscardOutBuffer();
                    CurrentMode = BoardMode.IDLE;
                    previewECG.init = true;
                    previewPPG.init = true;
                }
            }
            catch (Exception ex)
            {
                Error = true;
                ErrorMessage = ex.ToString();
                CurrentMode = BoardMode.IDLE;
            }
        }

        private static void ResetDataTimer()
        {
            LastData = DateTime.Now;
        }

        /// <summary>
        /// Maps device.Battery to a percentage using the first threshold it strictly exceeds, with
        /// the NiMH table when NiMH is set. For example, 6.0 V gives 90 in the default table and
        /// 5.12 V gives 50 in the NiMH table. Returns −1 with no device and 0 if reading fails.
        /// </summary>
        public static int GetBatteryPrc()
        {
            try
            {
                if (device != null)
                {
                    float batt = device.Battery;
                    if (!NiMH)
                    {
                        if (batt > 6.2) return 100;
                        if (batt > 5.8) return 90;
                        if (batt > 5.6) return 80;
                        if (batt > 5.2) return 60;
                        if (batt > 5.0) return 50;
                        if (batt > 4.8) return 40;
                        if (batt > 4.6) return 30;
                        if (batt > 4.4) return 20;
                        if (batt > 4.2) return 10;
                        return 0;
                    }
                    else
                    {
                        if (batt > 5.4) return 100;
                        if (batt > 5.35) return 95;
                        if (batt > 5.30) return 90;
                        if (batt > 5.25) return 85;
                        if (batt > 5.20) return 80;
                        if (batt > 5.15) return 65; // (margin <30%)
                        if (batt > 5.10) return 50; // (brzy 20%)
                        if (batt > 5.00) return 30; // 80% nabito od minuly tydne
                        if (batt > 4.80) return 10; // (margin 0%) 10min polovina doby od nabiti, vsiml jsem si tohoto po delsi pouzivani
                        return 0;
                    }
                }

                return -1;
            }
            catch
            {
                return 0;
            }
        }
    }
}
