using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq; // For Linq queries like FirstOrDefault, Select
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.Interpolation; // Keep for interpolation
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace JalneLor.BLE.Modern
{
    public class PolarH10Client : IDisposable
    {
        #region Constants and UUIDs
        // Polar H10 Service and Characteristic UUIDs
        private static readonly Guid EcgServiceUuid = new Guid("FB005C80-02E7-F387-1CAD-8ACD2D8DF0C8");
        private static readonly Guid ControlCharacteristicUuid = new Guid("FB005C81-02E7-F387-1CAD-8ACD2D8DF0C8");
        private static readonly Guid DataCharacteristicUuid = new Guid("FB005C82-02E7-F387-1CAD-8ACD2D8DF0C8");

        // Control Point Commands
        private static readonly byte[] RequestStreamSettings = { 0x01, 0x02 };
        private static readonly byte[] RequestEcgStart = { 0x01, 0x00 };
        private static readonly byte[] RequestEcgStreamParameters = { 0x02, 0x00, 0x00, 0x01, 0x82, 0x00, 0x01, 0x01, 0x0E, 0x00 };
        #endregion

        #region Fields and Properties
        private BluetoothLEDevice? _device;
        private GattDeviceService? _ecgService;
        private GattCharacteristic? _controlCharacteristic;
        private GattCharacteristic? _dataCharacteristic;
        private BluetoothLEAdvertisementWatcher? _watcher;
        private CancellationTokenSource? _scanCts;
        private readonly Action<string>? _logger;
        private volatile bool _isConnecting = false;
        private volatile bool _isDisconnecting = false;
        private volatile bool _isDisposed = false;

        // ECG Data Buffering and Timestamping
        private const int SampleRate = 130; // Hz
        // Buffer for approximately 60 seconds of samples
        private const int BufferSeconds = 60;
        private const int BufferLength = BufferSeconds * SampleRate; // 7800 samples
        private readonly int[] _ecgBuffer = new int[BufferLength];
        private readonly List<ulong> _timestamps = new List<ulong>(); // Store packet timestamps in milliseconds
        private readonly object _dataLock = new object(); // Lock for accessing ECG buffer and timestamps

        private bool _initialTimeSet = false;
        private ulong _initialTimeDevice = 0; // Device timestamp (nanoseconds) of the first packet

        // Exposed Queue for external consumers
        // Queue stores int[] arrays representing each processed batch (gap fill + interpolated)
        public ConcurrentQueue<int[]> NewEcgData { get; } = new ConcurrentQueue<int[]>();

        // To track the *next expected* write position in the ring buffer
        private int _currentBufferPosition = 0;
        public int PacketCounter { get; private set; } = 0;

        // Public properties
        public bool IsScanning => _watcher?.Status == BluetoothLEAdvertisementWatcherStatus.Started;
        public bool IsConnected => _device?.ConnectionStatus == BluetoothConnectionStatus.Connected;
        public bool IsEcgStreaming { get; private set; } = false;
        public string? ConnectedDeviceName => _device?.Name;
        public ulong ConnectedDeviceAddress => _device?.BluetoothAddress ?? 0;

        // Events
        public event EventHandler<PolarH10ScanResult>? DeviceDiscovered;
        public event EventHandler<bool>? ConnectionStatusChanged; // true = connected, false = disconnected
        public event EventHandler<bool>? EcgStreamingStatusChanged; // true = streaming started, false = streaming stopped
        public event EventHandler<string>? LogMessage;
        #endregion

        #region Constructor and Logging
        private readonly object _lock = new object(); // General lock for state changes like connect/disconnect/scan

        public PolarH10Client(Action<string>? logger = null)
        {
            _logger = logger;
        }

        private void Log(string message)
        {
            _logger?.Invoke($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
            LogMessage?.Invoke(this, message); // Also raise event if needed
        }
        #endregion

        #region Scanning
        public void StartScanning(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            lock (_lock)
            {
                if (IsScanning)
                {
                    Log("Scan already in progress.");
                    return;
                }

                Log("Starting BLE scan for Polar H10...");
                _scanCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _watcher = new BluetoothLEAdvertisementWatcher
                {
                    ScanningMode = BluetoothLEScanningMode.Active // Active scan needed for some devices/info
                };

                _watcher.Received += Watcher_Received;
                _watcher.Stopped += Watcher_Stopped;

                _scanCts.Token.Register(StopScanningInternal); // Ensure watcher stops on cancellation

                _watcher.Start();
                Log("Scan started.");
            }
        }


        public void StopScanning()
        {
            lock (_lock)
            {
                StopScanningInternal();
            }
        }

        private void StopScanningInternal()
        {
            // This method is called within the lock or by the cancellation token signal
            if (_watcher != null && _watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                Log("Stopping scan...");
                _watcher.Stop();
                // Watcher_Stopped event will handle cleanup (removing handlers, disposing CTS)
            }
            if (_scanCts != null && !_scanCts.IsCancellationRequested)
            {
                try { _scanCts.Cancel(); } catch (ObjectDisposedException) { } // Ignore if already disposed
            }
        }


        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            var deviceName = args.Advertisement.LocalName;
            if (!string.IsNullOrEmpty(deviceName) && deviceName.Contains("Polar H10", StringComparison.OrdinalIgnoreCase))
            {
                var result = new PolarH10ScanResult(deviceName, args.BluetoothAddress, args.RawSignalStrengthInDBm);
                Log($"Discovered: {result}");
                DeviceDiscovered?.Invoke(this, result);
            }
        }

        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            lock (_lock) // Ensure cleanup is atomic
            {
                Log($"Scan stopped. Status: {sender.Status}, Error: {args.Error}");
                sender.Received -= Watcher_Received;
                sender.Stopped -= Watcher_Stopped;
                if (_watcher != sender)
                {
                    return; // A newer scan owns the current watcher and token source
                }
                _watcher = null;
                if (_scanCts != null)
                {
                    _scanCts.Dispose();
                    _scanCts = null;
                }
            }
        }
        #endregion

        #region Connection and Discovery
        public async Task<bool> ConnectAsync(ulong bluetoothAddress, CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            lock (_lock)
            {
                if (IsConnected || _isConnecting)
                {
                    Log($"Cannot connect: Already connected or connecting to {ConnectedDeviceAddress}.");
                    return IsConnected;
                }
                _isConnecting = true;
            }
            Log($"Attempting to connect to device address: {bluetoothAddress}...");
            StopScanning(); // Ensure scanning is stopped before connecting

            BluetoothLEDevice? localDevice = null; // Track local instance for cleanup on failure
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // 1. Get Bluetooth device
                localDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask(cancellationToken);
                _device = localDevice;

                if (_device == null)
                {
                    Log($"Failed to get BluetoothLEDevice object for address {bluetoothAddress}. Is it paired and discoverable?");
                    _isConnecting = false;
                    return false;
                }
                Log($"Device object obtained: {_device.Name} [{_device.DeviceId}]");
                _device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                cancellationToken.ThrowIfCancellationRequested();

                // 2. Get GATT services
                Log("Requesting GATT services...");
                var servicesResult = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask(cancellationToken);

                if (servicesResult.Status != GattCommunicationStatus.Success)
                {
                    Log($"Failed to get services: {servicesResult.Status}, ProtocolError: {servicesResult.ProtocolError}");
                    await DisconnectInternalAsync(); // Cleanup partial connection
                    _isConnecting = false;
                    return false;
                }
                Log($"Found {servicesResult.Services.Count} services. Searching for ECG service...");

                _ecgService = servicesResult.Services.FirstOrDefault(s => s.Uuid == EcgServiceUuid);
                if (_ecgService == null)
                {
                    Log($"ECG Service ({EcgServiceUuid}) not found.");
                    await DisconnectInternalAsync(); // Cleanup partial connection
                    _isConnecting = false;
                    return false;
                }
                Log($"Found ECG Service: {_ecgService.Uuid}");
                cancellationToken.ThrowIfCancellationRequested();

                // 3. Get characteristics
                Log("Discovering ECG characteristics...");
                var controlCharResult = await _ecgService.GetCharacteristicsForUuidAsync(ControlCharacteristicUuid, BluetoothCacheMode.Uncached).AsTask(cancellationToken);
                var dataCharResult = await _ecgService.GetCharacteristicsForUuidAsync(DataCharacteristicUuid, BluetoothCacheMode.Uncached).AsTask(cancellationToken);

                if (controlCharResult.Status != GattCommunicationStatus.Success || !controlCharResult.Characteristics.Any())
                {
                    Log($"Failed to find Control Characteristic ({ControlCharacteristicUuid}): {controlCharResult.Status}");
                    await DisconnectInternalAsync(); _isConnecting = false; return false;
                }
                _controlCharacteristic = controlCharResult.Characteristics.First();
                Log($"Found Control Characteristic: {_controlCharacteristic.Uuid}");

                if (dataCharResult.Status != GattCommunicationStatus.Success || !dataCharResult.Characteristics.Any())
                {
                    Log($"Failed to find Data Characteristic ({DataCharacteristicUuid}): {dataCharResult.Status}");
                    await DisconnectInternalAsync(); _isConnecting = false; return false;
                }
                _dataCharacteristic = dataCharResult.Characteristics.First();
                Log($"Found Data Characteristic: {_dataCharacteristic.Uuid}");
                cancellationToken.ThrowIfCancellationRequested();

                // 4. Enable notifications on the Data characteristic
                Log("Setting up notifications for Data Characteristic...");
                if (!_dataCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    Log("Error: Data characteristic does not support Notify.");
                    await DisconnectInternalAsync(); _isConnecting = false; return false;
                }

                var descriptorStatus = await _dataCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(cancellationToken);
                if (descriptorStatus != GattCommunicationStatus.Success)
                {
                    Log($"Failed to enable notifications: {descriptorStatus}");
                    await DisconnectInternalAsync(); _isConnecting = false; return false;
                }
                _dataCharacteristic.ValueChanged += DataCharacteristic_ValueChanged;
                Log("Notifications enabled for Data Characteristic.");

                Log($"Successfully connected to {_device.Name}.");
                _isConnecting = false;
                ConnectionStatusChanged?.Invoke(this, true); // Signal successful connection
                localDevice = null; // Prevent cleanup in finally block on success
                return true;
            }
            catch (OperationCanceledException)
            {
                Log("Connection attempt cancelled.");
                await DisconnectInternalAsync(); // Ensure cleanup
                _isConnecting = false;
                return false;
            }
            catch (Exception ex)
            {
                Log($"Connection error: {ex.GetType().Name} - {ex.Message}");
                await DisconnectInternalAsync(); // Ensure cleanup
                _isConnecting = false;
                return false;
            }
            finally
            {
                // Cleanup local device instance only if connection failed or was cancelled
                localDevice?.Dispose();
                if (_isConnecting) _isConnecting = false; // Ensure flag is reset if an unexpected error occurred before this point
            }
        }

        public async Task DisconnectAsync()
        {
            await DisconnectInternalAsync();
        }

        private async Task DisconnectInternalAsync()
        {
            // Prevent re-entrant calls if disconnect is already in progress.
            if (_isDisconnecting)
            {
               Log("Disconnect already in progress, skipping redundant call.");
               return;
            }
             lock(_lock) { if (_device == null && !IsEcgStreaming) { Log("Already disconnected or not connected."); return;} _isDisconnecting = true; }

            Log("Disconnecting...");

            try
            {
                if (IsEcgStreaming)
                {
                    // StopEcgStreamInternalAsync will set IsEcgStreaming = false and raise event
                    await StopEcgStreamInternalAsync(disconnect: false); // Don't call disconnect recursively
                }

                if (_dataCharacteristic != null)
                {
                    try
                    {
                        _dataCharacteristic.ValueChanged -= DataCharacteristic_ValueChanged;
                        if (_device?.ConnectionStatus == BluetoothConnectionStatus.Connected) // Check device status *before* async call
                        {
                           Log("Attempting to disable notifications...");
                           var dataCharStatus = await _dataCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                           Log($"Disable notifications result: {dataCharStatus}");
                        }
                    }
                    catch (Exception ex) when (IsBluetoothException(ex))
                    {
                        Log($"Bluetooth error unsubscribing/disabling notifications (might be expected during disconnect): {ex.Message}");
                        // Continue cleanup
                    }
                    catch (Exception ex)
                    {
                        Log($"Generic error unsubscribing/disabling notifications: {ex.Message}");
                        // Continue cleanup
                    }
                    finally
                    {
                         _dataCharacteristic = null; // Release characteristic reference
                    }
                }
                _controlCharacteristic = null; // Release characteristic reference

                 // Dispose GATT service
                if (_ecgService != null)
                {
                    _ecgService.Dispose();
                    _ecgService = null;
                }

                // Dispose BLE device instance (this typically closes the connection)
                if (_device != null)
                {
                    _device.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                    _device.Dispose();
                    _device = null;
                }

                await ResetEcgStateAsync(); // Clears buffer, resets counter etc.
                Log("Disconnected.");
            }
            catch (Exception ex)
            {
                Log($"Error during disconnection: {ex.Message}");
                // Force cleanup state even on error
                _dataCharacteristic = null;
                _controlCharacteristic = null;
                _ecgService?.Dispose(); _ecgService = null;
                if (_device != null) {
                    try { _device.ConnectionStatusChanged -= Device_ConnectionStatusChanged; } catch { /* Ignore */ }
                    try { _device.Dispose(); } catch { /* Ignore */ }
                    _device = null;
                }
                 await ResetEcgStateAsync();
            }
            finally {
                _isConnecting = false; // Ensure connecting flag is reset
                _isDisconnecting = false; // Reset disconnect flag
            }
        }

         private static bool IsBluetoothException(Exception ex)
        {
            if (ex is COMException comEx)
            {
                // Common HRESULTs indicating connection loss or device removal
                const int E_ACCESSDENIED = unchecked((int)0x80070005);
                const int E_FAIL = unchecked((int)0x80004005);
                const int ERROR_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);

                return comEx.HResult == E_ACCESSDENIED ||
                       comEx.HResult == E_FAIL ||
                       comEx.HResult == ERROR_DEVICE_NOT_CONNECTED;
            }
            return false;
        }


        private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Check if the event sender is the current device instance we are tracking
            // This event can sometimes fire for the *previous* disconnected instance
            // or for devices that haven't been fully connected/assigned yet.
            if (sender != _device)
            {
                Log($"Ignoring ConnectionStatusChanged for non-current device: {sender?.DeviceId ?? "null"}");
                return;
            }

            bool isConnected = sender.ConnectionStatus == BluetoothConnectionStatus.Connected;
            Log($"Device connection status changed: {sender.ConnectionStatus}");

            if (!isConnected)
            {
                // Only trigger cleanup if we weren't actively disconnecting
                if (!_isDisconnecting && !_isDisposed)
                {
                    Log("Device disconnected unexpectedly. Scheduling cleanup...");

                    // Use Task.Run to fire and forget DisconnectInternalAsync
                    // This prevents blocking the thread that marshalled this event callback
                    // while waiting for potentially lengthy BLE operations.
                    Task.Run(async () => {
                         await Task.Delay(250);
                         Log("Proceeding with cleanup after unexpected disconnect.");
                         if (!_isDisconnecting) { // Check again inside async task
                             await DisconnectInternalAsync();
                         } else {
                             Log("Cleanup skipped as disconnect was initiated elsewhere.");
                         }
                    });
                }
                // Notify caller about disconnection *regardless* of whether we were expecting it.
                ConnectionStatusChanged?.Invoke(this, false);
            }
        }
        #endregion

        #region ECG Streaming
        public async Task<bool> StartEcgStreamAsync(CancellationToken cancellationToken = default)
        {
            ThrowIfDisposed();
            if (!IsConnected) { Log("Cannot start ECG stream: Not connected."); return false; }
            if (_controlCharacteristic == null || _dataCharacteristic == null)
            {
                Log("Cannot start ECG stream: ECG characteristics not initialized.");
                return false;
            }
            if (IsEcgStreaming)
            {
                Log("ECG stream is already active.");
                return true;
            }

            Log("Starting ECG stream...");
            try
            {
                // Reset state before starting
                await ResetEcgStateAsync();

                cancellationToken.ThrowIfCancellationRequested();

                // --- Start Streaming Command Sequence ---
                var writeOption = GattWriteOption.WriteWithoutResponse; // Default to faster option
                if (_controlCharacteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                {
                    // Prefer WriteWithResponse if supported, as it gives confirmation
                    writeOption = GattWriteOption.WriteWithResponse;
                    Log("Using WriteWithResponse for control commands.");
                }
                else {
                     Log("Using WriteWithoutResponse for control commands.");
                }


                // 1. Request Stream Settings
                Log("Sending stream settings... (Delaying 250ms after)");
                var statusSettings = await WriteCommandAsync(_controlCharacteristic, RequestStreamSettings, writeOption, cancellationToken);
                if (statusSettings != GattCommunicationStatus.Success)
                {
                    Log($"Warning: Failed to send stream settings command: {statusSettings}. Attempting to continue...");
                }

                await Task.Delay(250, cancellationToken); // Small delay between commands

                // 2. Request ECG Start (Command 0x01, SubCommand 0x00)
                Log("Sending ECG start request... (Delaying 250ms after)");
                var statusStart = await WriteCommandAsync(_controlCharacteristic, RequestEcgStart, writeOption, cancellationToken);
                if (statusStart != GattCommunicationStatus.Success)
                {
                    Log($"Warning: Failed to send ECG start command: {statusStart}. Attempting to continue...");
                }

                await Task.Delay(250, cancellationToken); // Small delay between commands

                // 3. Send Stream Parameters (Specific values for H10 ECG)
                Log("Sending ECG stream parameters...");
                var statusParams = await WriteCommandAsync(_controlCharacteristic, RequestEcgStreamParameters, writeOption, cancellationToken);
                if (statusParams != GattCommunicationStatus.Success)
                {
                    Log($"Error: Failed to send ECG stream parameters command: {statusParams}. Cannot start stream.");
                    return false;
                }

                // --- End Streaming Command Sequence ---

                IsEcgStreaming = true;
                EcgStreamingStatusChanged?.Invoke(this, true); // Notify external listeners
                Log("ECG stream start sequence successfully completed.");
                return true;
            }
            catch (OperationCanceledException)
            {
                 Log("ECG stream start cancelled.");
                 return false;
            }
            catch (Exception ex)
            {
                Log($"Failed to start ECG stream: {ex.GetType().Name} - {ex.Message}");
                 return false;
            }
        }

        private async Task<GattCommunicationStatus> WriteCommandAsync(GattCharacteristic characteristic, byte[] command, GattWriteOption writeOption, CancellationToken cancellationToken)
        {
             // Check if device is still connected before writing
             if (!IsConnected) {
                 Log($"Write skipped (disconnected): {BitConverter.ToString(command)}");
                 return GattCommunicationStatus.Unreachable;
             }

            try
            {
                 IBuffer buffer = command.AsBuffer();
                 Log($"Writing command {BitConverter.ToString(command)}...");
                var result = await characteristic.WriteValueWithResultAsync(buffer, writeOption).AsTask(cancellationToken); // Allow cancellation during write

                 Log($"Write {BitConverter.ToString(command)} result: Status={result.Status}, ProtocolError={result.ProtocolError}");
                return result.Status;
            }
            catch (OperationCanceledException) {
                 Log($"Write cancelled: {BitConverter.ToString(command)}");
                 throw; // Re-throw cancellation
            }
             catch (Exception ex) when (IsBluetoothException(ex))
             {
                  Log($"Bluetooth error writing command {BitConverter.ToString(command)}: {ex.Message} (HResult: {ex.HResult})");
                  if(ex.HResult == unchecked((int)0x8007048F)) { // Device not connected
                       return GattCommunicationStatus.Unreachable; // Treat as communication issue
                  }
                 return GattCommunicationStatus.ProtocolError; // Indicate a communication/protocol issue
             }
            catch (Exception ex)
            {
                 Log($"Generic error writing command {BitConverter.ToString(command)}: {ex.GetType().Name} - {ex.Message}");
                return GattCommunicationStatus.Unreachable; // Treat other errors as communication failure
            }
        }


        public async Task StopEcgStreamAsync()
        {
             await StopEcgStreamInternalAsync(disconnect: true);
        }

        private async Task StopEcgStreamInternalAsync(bool disconnect)
        {
            ThrowIfDisposed();
            if (!IsEcgStreaming && !disconnect) return; // Not streaming, and not triggered by disconnect
             if (!IsEcgStreaming && disconnect && !IsConnected && !_isConnecting) { Log("Not streaming or connected/connecting."); return; } // Already disconnected


            Log($"Stopping ECG stream... (Disconnect: {disconnect})");
            bool wasStreaming = IsEcgStreaming;
            IsEcgStreaming = false; // Mark as stopping/stopped first

            if (wasStreaming) {
                EcgStreamingStatusChanged?.Invoke(this, false); // Notify listeners
            }


            if (disconnect)
            {
                await DisconnectInternalAsync(); // Will handle the rest of the cleanup
            }
            else if(wasStreaming)
            {
                // If not disconnecting, still reset buffer state as streaming stopped
                await ResetEcgStateAsync();
            }
        }
        #endregion

        #region Data Handling

        private void DataCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (!IsEcgStreaming) return; // Drop packet if stream isn't supposed to be active

            byte[] data = args.CharacteristicValue.ToArray();

            // Process synchronously
            ProcessEcgDataPacket(data);
        }

        private void ProcessEcgDataPacket(byte[] data)
        {
            const int PolarH10PacketLength = 229;
            const int SamplesPerPacket = 73;

            if (data.Length != PolarH10PacketLength)
            {
                Log($"Warning: Received data packet of unexpected length: {data.Length} bytes. Expected {PolarH10PacketLength}.");
                return;
            }

            byte type = data[0];
             if (type != 0x00) {
                 Log($"Warning: Received packet with unexpected type: {type:X2}. Expected 0x00.");
             }

            ulong timestampDevice = BitConverter.ToUInt64(data, 1);
            ulong timestampMs = timestampDevice / 1000000; // Convert ns to ms

            // Decode 24-bit signed samples
            int[] packetSamples = new int[SamplesPerPacket];
            int sampleIndex = 0;
            for (int i = 10; i < PolarH10PacketLength; i += 3) // Start after header
            {
                // Reconstruct 32-bit value, then shift right by 8 to get 24-bit sign-extended value
                int value = (data[i + 2] << 24) | (data[i + 1] << 16) | (data[i] << 8);
                packetSamples[sampleIndex++] = value >> 8;
            }

            lock (_dataLock)
            {
                if (!IsEcgStreaming) { return; } // Double-check streaming state

                // Establish initial timestamp reference
                if (!_initialTimeSet)
                {
                    _initialTimeDevice = timestampDevice;
                    _initialTimeSet = true;
                    Log($"Initial ECG timestamp set: {timestampMs} ms");
                }

                // Apply interpolation, potentially adding gap samples
                int[] processedSamples = InterpolateAndHandleGaps(packetSamples, timestampMs);

                if (processedSamples.Length > 0)
                {
                    // Enqueue processed data
                    NewEcgData.Enqueue(processedSamples);
                }

                // --- Update internal ring buffer for snapshot ---
                // Calculate the ring-buffer write start index from the elapsed time
                int writeIdx = (int)(((timestampMs - (_initialTimeDevice / 1000000)) * (ulong)SampleRate / 1000) % (ulong)BufferLength);

                for (int i = 0; i < SamplesPerPacket; i++)
                {
                    _ecgBuffer[(writeIdx + i) % BufferLength] = packetSamples[i];
                }

                // Next write position, used by the snapshot
                _currentBufferPosition = (writeIdx + SamplesPerPacket) % BufferLength;

                // Record timestamp & packet counter
                _timestamps.Add(timestampMs);
                PacketCounter++;
            }
        }

        private int[] InterpolateAndHandleGaps(int[] currentPacketSamples, ulong currentTimestampMs)
        {
            int[] gapOrNoFillSamples = Array.Empty<int>();
            if (_timestamps.Count > 1)
            {
                ulong lastTimestamp = _timestamps[_timestamps.Count - 1];
                ulong timeDiffMs = currentTimestampMs - lastTimestamp;

                 // Detect potentially missed packets if time gap is larger than expected
                 if (timeDiffMs > 662)
                 {
                     // Calculate estimated number of missed packets. Round to nearest packet duration.
                     int estimatedMissedPackets = (int)Math.Round((double)(timeDiffMs - 562) / 562.0);
                     if(estimatedMissedPackets > 0 && estimatedMissedPackets < 10) // Avoid huge fills for errors/long gaps
                     {
                         Log($"Warning: Detected gap of {timeDiffMs}ms. Estimating {estimatedMissedPackets} missing packet(s). Filling gap.");
                         // Add placeholder samples (zeros) for the estimated gap duration. 73 samples per packet.
                         gapOrNoFillSamples = new int[73 * estimatedMissedPackets]; // Array of zeros is default
                     } else if (estimatedMissedPackets >= 10) {
                          Log($"Warning: Detected large gap of {timeDiffMs}ms ({estimatedMissedPackets} packets). Not filling.");
                     }
                 }
            }

            // Ensure we have the expected number of raw samples before interpolation
            if (currentPacketSamples.Length != 73)
            {
                return gapOrNoFillSamples;
            }

            // Perform Akima interpolation from 73 points to 562 points
            // Source X: 0 to 72
            double[] sourceX = Enumerable.Range(0, 73).Select(i => (double)i).ToArray();
            // Source Y: The 73 raw samples
            double[] sourceY = currentPacketSamples.Select(s => (double)s).ToArray();

            try
            {
                // Use InterpolateAkimaSorted as X is pre-sorted
                var akimaSpline = MathNet.Numerics.Interpolation.CubicSpline.InterpolateAkimaSorted(sourceX, sourceY);
                int[] resampledData = new int[562];
                double step = (double)(currentPacketSamples.Length - 1) / (562.0 - 1.0); // (73-1) / (562-1) = 72 / 561

                for (int i = 0; i < 562; i++)
                {
                    // Interpolate value at the new point
                     double interpolatedVal = akimaSpline.Interpolate(i * step);
                     resampledData[i] = (int)Math.Round(interpolatedVal);
                }
                return gapOrNoFillSamples.Concat(resampledData).ToArray();
            }
            catch (Exception ex)
            {
                 Log($"Error: Interpolation failed: {ex.Message}. Returning original samples.");
                 // Return raw samples instead of interpolated on error
                 return gapOrNoFillSamples.Concat(currentPacketSamples).ToArray();
            }
        }

        // Returns a snapshot of the last <see cref="samples"/> ECG points (in the order they were written)
        // without mutating any internal state.
        public int[] GetCurrentSnapshot(int samples = 520)
        {
            if (samples > BufferLength) samples = BufferLength;
            if (samples <= 0) return Array.Empty<int>();

            int[] snapshot = new int[samples];

            lock (_dataLock)
            {
                int writeIdx = _currentBufferPosition;                // where the next write would go
                int startIdx = (writeIdx - samples + BufferLength) % BufferLength;

                if (startIdx < writeIdx)
                {
                    Array.Copy(_ecgBuffer, startIdx, snapshot, 0, samples);
                }
                else
                {
                    int firstPart = BufferLength - startIdx;
                    Array.Copy(_ecgBuffer, startIdx, snapshot, 0, firstPart);
                    Array.Copy(_ecgBuffer, 0, snapshot, firstPart, writeIdx);
                }
            }
            return snapshot;
        }
        #endregion

        #region State Management and Utilities

        private Task ResetEcgStateAsync()
        {
            lock (_dataLock)
            {
                Log("Resetting ECG state.");
                Array.Clear(_ecgBuffer, 0, BufferLength); // Use BufferLength
                _timestamps.Clear();
                _initialTimeSet = false;
                _initialTimeDevice = 0;
                _currentBufferPosition = 0;
                PacketCounter = 0;
                // Clear the outbound queue
                while (NewEcgData.TryDequeue(out _)) { }
            }
            return Task.CompletedTask;
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(PolarH10Client));
        }

        public void Dispose()
        {
             Dispose(true);
             GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed) return;
             _isDisposed = true;

            if (disposing)
            {
                Log("Disposing PolarH10Client...");
                // Stop scanning first
                StopScanning(); // Ensures watcher/CTS handled

                // Disconnect device, waiting at most 2 seconds
                try {
                    DisconnectInternalAsync().Wait(TimeSpan.FromSeconds(2));
                } catch (Exception ex) {
                     Log($"Exception during Dispose->DisconnectInternalAsync: {ex.Message}");
                    // Force cleanup
                     _dataCharacteristic = null;
                     _controlCharacteristic = null;
                     _ecgService?.Dispose(); _ecgService = null;
                     _device?.Dispose(); _device = null;
                }


                // Dispose CancellationTokenSource if not already done by StopScanning
                _scanCts?.Dispose();
                _scanCts = null;

                Log("PolarH10Client disposed.");
            }
        }
         #endregion
    }
}
