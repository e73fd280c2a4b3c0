/*
 * Records streamed samples with their packet numbers and packs finished recordings for storage.
 * StreamRecorder appends each batch as 16-bit values and tracks the recording start and a
 * packet-step count, from which RecordingTime is derived. It also sets an internal flag on large
 * packet jumps. BTRawData takes the recorders' sample and packet lists, adds a recording type,
 * start and end times and firmware, and keeps a list of HRVEvent edits whose added and removed
 * beat positions are read back as sorted sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneLor.Device
{
    public class HRVEvent
    {
        /// <summary>
        /// Pozice v záznamu.
        /// </summary>
        public int SamplePos { get; set; }
        public HREventType Type { get; set; }
        public string Notes { get; set; }
        public int Code { get; set; }
    }

    public class BTRawData
    {
        public BTRawData(){ }
        /// <summary>
        /// The PPG-only form leaves DataECG, PacketsECG and RecStart unset.
        /// </summary>
        public BTRawData(StreamRecorder rPPG)
        {
            // Recording returns the recorder's own list, so samples added to the recorder
            // afterwards also appear here.
            DataPPG = rPPG.Recording;
            PacketsPPG = rPPG.PacketNumbers;
            Events = new List<HRVEvent>();
            RecEnd = DateTime.Now;
            Firmware = BTDevice.device?.Version ?? "offline";
        }

        public BTRawData(StreamRecorder rECG, StreamRecorder rPPG, string type = null)
        {
            DataECG = rECG.Recording;
            PacketsECG = rECG.PacketNumbers;
            DataPPG = rPPG.Recording;
            PacketsPPG = rPPG.PacketNumbers;
            Events = new List<HRVEvent>();
            Type= type;
            RecStart = rECG.RecordingStart;
            // The end time is the moment of construction, not the time of the last sample.
            RecEnd = DateTime.Now;
            Firmware = BTDevice.device?.Version ?? "offline";
        }

        public List<short> DataPPG { get; set; }

        /// <summary>
        /// Índexy načtení R vrcholů
        /// </summary>
        /// <returns></returns>
        internal SortedSet<int> GetAdditions()
        {
            SortedSet<int> returnValue = new SortedSet<int>();
            // Positions are sorted ascending, and duplicate positions collapse into one.
            foreach (int a in Events.Where(x => x.Type == HREventType.AddBeat).Select(x => x.SamplePos))
                returnValue.Add(a);
            return returnValue;
        }
        /// <summary>
        /// Indexy odebraných R vrcholů
        /// </summary>
        /// <returns></returns>
        internal SortedSet<int> GetRemovals()
        {
            SortedSet<int> returnValue = new SortedSet<int>();
            foreach (int a in Events.Where(x => x.Type == HREventType.RemoveBeat).Select(x => x.SamplePos))
                returnValue.Add(a);
            return returnValue;
        }
        public List<short> DataECG { get; set; }
        public List<int> PacketsPPG { get; set; }
        public List<int> PacketsECG { get; set; }

        public List<HRVEvent> Events { get; set; }
        public string Type { get; set; }
        public DateTime RecStart { get; set; }
        public DateTime RecEnd { get; set; }
        public HRVPlacement Placement { get; set; }
        public string Firmware { get; set; }

    }

    /// <summary>
    /// Záznam vzorků z periferie včetně čísel paketů
    /// </summary>
    public class StreamRecorder
    {
        DateTime startTime;
        long count;                                                                             // počet paketů podle jejich čísel
        long last;                                                                              // číslo posledního paketu
        bool isCorrupted;
        List<short> Data = new List<short>();
        List<int> Packets = new List<int>();

        public void AddSamples(int[] samples, int? packet = null)
        {
            // The start time is taken at the first batch only, when no samples are stored yet.
            if (Data.Count == 0)
                startTime = DateTime.Now;
            for (int i = 0; i < samples.Length; i++)
                Data.Add((short)samples[i]);
            if (packet.HasValue)
                Packets.Add(packet.Value);
            if (packet.HasValue)
            {
                // The counter wraps at 256: a last packet of 250 followed by packet 3 gives 256 −
                // 250 + 3 = 9 steps.
                long diff = packet > last ? packet.Value - last : 256 - last + packet.Value;
                // A jump of more than 20 steps marks the recording corrupted, except on the first
                // packet.
                if (diff > 20 && count > 0)
                    isCorrupted = true;
                // The first packet counts as one step whatever its number, since last still holds
                // its initial zero.
                if (count == 0)
                    diff = 1;
                count += diff;
                last = packet.Value;
            }
        }

        /// <summary>
        /// Délka záznamu - podle čísel paketů (10 ms na paket), jinak podle počtu vzorků
        /// </summary>
        public TimeSpan RecordingTime
        {
            get
            {
                // While a BLE ECG device is connected, one sample is taken as one millisecond.
                if (BTDevice.bleEcgDevice?.IsConnected ?? false)
                    return TimeSpan.FromMilliseconds(Data.Count);
                if (count <= 0)
                    return TimeSpan.FromMilliseconds(Data.Count);
                // Each packet step is 10 ms, so 500 steps give 5 s.
                return TimeSpan.FromMilliseconds(count * 10);
            }
        }

        public DateTime RecordingStart => startTime;
        public List<short> Recording => Data;
        public List<int> PacketNumbers => Packets;
    }
}
