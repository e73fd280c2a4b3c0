/*
 * Thin wrapper over a Polar H10 client that forwards its ECG sample queue, connection and
 * streaming state, stream stop and sample snapshots, and tags log messages with the adapter name
 * when a logger is given.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace JalneLor.Device
{
    public class PolarH10Adapter
    {
        private readonly BLE.Modern.PolarH10Client _h10Client;
        private readonly Action<string> _logger;

        public ConcurrentQueue<int[]> newEcgData => _h10Client.NewEcgData;

        public PolarH10Adapter(BLE.Modern.PolarH10Client h10Client, Action<string> logger = null)
        {
            // A missing client fails here rather than on the first forwarded call.
            _h10Client = h10Client ?? throw new ArgumentNullException(nameof(h10Client));
            _logger = logger;

            Log("PolarH10Adapter created.");
        }

        public bool IsConnected => _h10Client.IsConnected;
        public bool IsStreaming => _h10Client.IsEcgStreaming;

        public async Task StopEcg()
        {
            Log("StopEcg called on Adapter. Stopping stream and disconnecting client.");
            await _h10Client.StopEcgStreamAsync();
        }

        /// <summary>
        /// The default of 650 samples is passed straight to the client.
        /// </summary>
        public int[] GetCurrentSnapshot(int samples = 650)
        {
            return _h10Client.GetCurrentSnapshot(samples);
        }

        private void Log(string message)
        {
            _logger?.Invoke($"[PolarH10Adapter] {message}");
        }
    }
}
