using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization; // For NumberStyles
using JalneLor.BLE.Modern; // For PolarH10Client
using JalneLor.Device;     // For PolarH10Adapter

namespace JalneLor.Services
{
    /// <summary>
    /// Runs the H10 lifecycle: read config, scan, connect, start ECG, then retry up to MaxRetries.
    /// While Connected or Streaming, it publishes its adapter in BTDevice.bleEcgDevice.
    /// </summary>
    public class PolarH10BackgroundService : IDisposable
    {
        private readonly string _configFilePath; // Full path to the config file
        private readonly object _lock = new object();
        private readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10); // Retry after 10 seconds
        private readonly TimeSpan _delayBeforeStreamStart = TimeSpan.FromSeconds(1.5);
        private const int MaxRetries = 5; // Maximum number of connection retries

        private string _targetDeviceNameOrAddress = null;
        private ulong _targetDeviceAddress = 0;

        private PolarH10Client _h10Client;
        private PolarH10Adapter _h10Adapter;
        private CancellationTokenSource _serviceCts; // Service's main cancellation token source
        private PolarH10Status _currentStatus = PolarH10Status.Disabled;
        private bool _isDisposed = false;
        private Timer _retryTimer = null;
        private int _retryCount = 0;

        public event EventHandler<PolarH10Status> StatusChanged;
        public event EventHandler<string> LogMessage;

        public PolarH10Status CurrentStatus
        {
            get => _currentStatus;
            // Assigning the same value does nothing, so StatusChanged fires only on real changes.
            // Subscribers run while _lock is held. The lock is reentrant, so callers already
            // holding it can set this.
            private set
            {
                 lock(_lock) {
                    if (_currentStatus == value) return;

                    var oldStatus = _currentStatus;
                    _currentStatus = value;
                    Log($"Status changed from {oldStatus} to: {_currentStatus}");
                    StatusChanged?.Invoke(this, _currentStatus); // Notify subscribers immediately

                    // --- BTDevice.bleEcgDevice management ---
                    // Assign adapter only while connected or streaming
                    if ((_currentStatus == PolarH10Status.Streaming || _currentStatus == PolarH10Status.Connected) && _h10Adapter != null) {
                        // Only fills an empty slot, so another device already published there is
                        // never replaced.
                        if (BTDevice.bleEcgDevice == null) { 
                            Log("Assigning PolarH10Adapter to BTDevice.bleEcgDevice");
                            BTDevice.bleEcgDevice = _h10Adapter; 
                        }
                    } 
                    // Remove adapter ONLY if it's currently assigned AND state is definitively not active
                    else if (BTDevice.bleEcgDevice == _h10Adapter) { // Check if WE are the assigned device
                         Log("Removing PolarH10Adapter from BTDevice.bleEcgDevice");
                         BTDevice.bleEcgDevice = null;
                    }
                    // --- End BTDevice management ---
                 }
            }
        }

        /// <summary>
        /// A relative name is placed under the app data folder. An absolute path replaces the
        /// folder, as Path.Combine does.
        /// </summary>
        public PolarH10BackgroundService(string configFilePath = "ble.txt")
        {
            _configFilePath = Path.Combine(BTModel.AppDataFolder(), configFilePath);
            Log($"Using config file: {_configFilePath}");
        }

        private void Log(string message)
        {
            string logEntry = $"[PolarH10Svc] {message}";
            Console.WriteLine(logEntry);
            LogMessage?.Invoke(this, logEntry);
        }

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(PolarH10BackgroundService));

            lock(_lock) {
                // A restart is allowed only from Disabled, Error or Disconnected. Any other state
                // means a run is already in progress.
                if (_currentStatus != PolarH10Status.Disabled &&
                    _currentStatus != PolarH10Status.Error &&
                    _currentStatus != PolarH10Status.Disconnected)
                {
                    Log($"Service already active (Status: {_currentStatus}). Ignoring StartAsync call.");
                    return; // Don't re-start if already running or trying to connect/stream
                }
                CurrentStatus = PolarH10Status.Initializing;
                // Linked, so either the caller's token or StopInternalAsync cancels everything
                // this run starts.
                _serviceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _retryCount = 0; // Reset retry count on fresh start
            }

            if (!await ReadConfigFileAsync())
            {
                // This overrides the Error that a read exception sets. The run ends Disabled
                // either way.
                CurrentStatus = PolarH10Status.Disabled;
                Log("Initialization failed: Config file invalid or not found.");
                // Cancels and disposes the token source created above.
                await StopInternalAsync(); // Clean up resources
                return;
            }

            try
            {
                Log("Creating PolarH10Client...");
                _h10Client?.Dispose(); // Dispose previous client if any
                _h10Client = new PolarH10Client(msg => Log($"[H10Client] {msg}"));

                _h10Client.DeviceDiscovered += H10Client_DeviceDiscovered;
                _h10Client.ConnectionStatusChanged += H10Client_ConnectionStatusChanged;
                _h10Client.EcgStreamingStatusChanged += H10Client_EcgStreamingStatusChanged;

                Log("Creating PolarH10Adapter...");
                // The adapter must exist before the Connected transition, because the status
                // setter publishes it then.
                _h10Adapter = new PolarH10Adapter(_h10Client, msg => Log($"[H10Adapter] {msg}"));

                // Start the process in a background task
                 _ = Task.Run(() => StartScanOrConnectAsync(_serviceCts.Token), _serviceCts.Token);
            }
            catch (Exception ex)
            {
                Log($"Error during initialization: {ex.Message}");
                CurrentStatus = PolarH10Status.Error;
                await StopInternalAsync(); // Clean up
            }
        }



        /// <summary>
        /// Returns true when the file holds a non-blank target. "01:23:45:67:89:AB" loses its
        /// separators and parses as hex 0x0123456789AB. Text that does not parse is kept for name
        /// matching only.
        /// </summary>
        private async Task<bool> ReadConfigFileAsync()
        {
            try
            {
                if (!File.Exists(_configFilePath))
                {
                    Log($"Config file not found: {_configFilePath}");
                    _targetDeviceNameOrAddress = null;
                    _targetDeviceAddress = 0;
                    return false;
                }

                string content = await File.ReadAllTextAsync(_configFilePath);
                _targetDeviceNameOrAddress = content.Trim();

                if (string.IsNullOrWhiteSpace(_targetDeviceNameOrAddress))
                {
                    Log("Config file is empty.");
                    _targetDeviceNameOrAddress = null;
                    _targetDeviceAddress = 0;
                    return false;
                }

                // A name made only of hex digits, like "ABCD", also parses as an address. It is
                // still tried as a name suffix on discovery. More than 16 hex digits overflow and
                // fall back to a name.
                if (ulong.TryParse(_targetDeviceNameOrAddress.Replace(":", "").Replace("-", ""), NumberStyles.HexNumber, null, out _targetDeviceAddress))
                {
                     Log($"Target device address parsed: {_targetDeviceAddress} ({_targetDeviceNameOrAddress})");
                     return true;
                }
                else
                {
                    _targetDeviceAddress = 0;
                    Log($"Target device name: {_targetDeviceNameOrAddress} (Address parsing failed, will match by name)");
                    return true; // Valid content found
                }
            }
            catch (Exception ex)
            {
                Log($"Error reading config file '{_configFilePath}': {ex.Message}");
                _targetDeviceNameOrAddress = null;
                _targetDeviceAddress = 0;
                CurrentStatus = PolarH10Status.Error; // Set error state on read failure
                return false;
            }
        }

        /// <summary>
        /// Shared entry point for the first start and for every retry.
        /// </summary>
        private async Task StartScanOrConnectAsync(CancellationToken cancellationToken)
        {
             if (_h10Client == null || cancellationToken.IsCancellationRequested) return;

            StopRetryTimer(); // Stop any pending retry

            if (_h10Client.IsConnected)
            {
                Log("Already connected. Ensuring stream is active.");
                await EnsureStreamingAsync(cancellationToken);
                return;
            }

            // Prevent starting a new scan/connection if one is already initiated or in progress
            if (CurrentStatus == PolarH10Status.Scanning || CurrentStatus == PolarH10Status.Connecting) {
                 Log($"Scan/Connect already in progress (Status: {CurrentStatus}). Aborting redundant call.");
                 // If status is Scanning, we rely on the DeviceDiscovered event to handle connection.
                 // If status is Connecting, we rely on the ConnectionStatusChanged event.
                 return; 
            }

            Log("Starting scan for target device...");
            CurrentStatus = PolarH10Status.Scanning; // Status already checked above

            try
            {
                 // Does not block. Matches arrive through H10Client_DeviceDiscovered.
                 _h10Client.StartScanning(cancellationToken);
                 // Results come via DeviceDiscovered
            }
            catch (Exception ex)
            {
                Log($"Error starting scan: {ex.Message}");
                CurrentStatus = PolarH10Status.Error;
                ScheduleRetry($"Scan start error: {ex.Message}");
            }
        }


        private void H10Client_DeviceDiscovered(object sender, PolarH10ScanResult discoveredDevice)
        {
             // Snapshot taken because StopInternalAsync can null _serviceCts while this handler
             // runs. The connect task keeps this run's token.
             var currentCts = _serviceCts; // Capture CTS at start of handler
             // Only Scanning accepts discoveries. The first match moves to DeviceFound, so later
             // matches are dropped.
             if (currentCts == null || currentCts.IsCancellationRequested || CurrentStatus != PolarH10Status.Scanning) return;

            bool isTarget = false;

            // 1. Check by Address (if target address was specified and parsed)
            if (_targetDeviceAddress != 0)
            {
                isTarget = (discoveredDevice.BluetoothAddress == _targetDeviceAddress);
            }

            // 2. Check by name ending (if not already matched by address AND target name is specified)
            if (!isTarget && !string.IsNullOrWhiteSpace(_targetDeviceNameOrAddress))
            {
                 // Case-insensitive suffix match: a config of "1234" matches "Polar H10 1234". An
                 // address string is also tried here as a name.
                 isTarget = discoveredDevice.Name.Trim().EndsWith(_targetDeviceNameOrAddress, StringComparison.OrdinalIgnoreCase);
            }

            if (isTarget)
            {
                Log($"Target device found: {discoveredDevice.Name} ({discoveredDevice.BluetoothAddress})");

                // Set before StopScanning, so discoveries still in flight fail the guard above.
                CurrentStatus = PolarH10Status.DeviceFound;
                _h10Client?.StopScanning();

                // Attempt connection (do not await here, let it run in background)
                 _ = Task.Run(async () => {
                    try {
                        if (_h10Client == null || currentCts.IsCancellationRequested) return;
                        // Ensure we don't try to connect simultaneously from multiple discoveries
                        if (CurrentStatus != PolarH10Status.Connecting && CurrentStatus != PolarH10Status.Connected && CurrentStatus != PolarH10Status.Streaming) 
                        {
                            CurrentStatus = PolarH10Status.Connecting;
                            Log($"Attempting connection to {discoveredDevice.BluetoothAddress}...");
                            // A successful connect is handled by
                            // H10Client_ConnectionStatusChanged. Only the failed result is handled
                            // here.
                            bool connected = await _h10Client.ConnectAsync(discoveredDevice.BluetoothAddress, currentCts.Token);
                            if (!connected && !currentCts.IsCancellationRequested)
                            {
                                Log("Connection failed."); 
                                CurrentStatus = PolarH10Status.Disconnected; // Update status if connect failed directly
                                ScheduleRetry("Connection failed");
                            }
                        } else {
                             Log($"Connection attempt skipped, already connecting/connected (Status: {CurrentStatus}).");
                        }
                    }
                    catch (OperationCanceledException) { Log("Connection cancelled."); CurrentStatus = PolarH10Status.Disconnected; } // Assume disconnected on cancel
                    catch (Exception connectEx)
                    {
                        Log($"Error during connection attempt: {connectEx.Message}");
                        CurrentStatus = PolarH10Status.Error;
                        ScheduleRetry($"Connection error: {connectEx.Message}");
                    }
                }, currentCts.Token);
            }
             // No logging if device doesn't match target
        }

        private void H10Client_ConnectionStatusChanged(object sender, bool isConnected)
        {
             var cts = _serviceCts; // Capture CTS
             if (cts == null) return; 

            if (isConnected)
            {
                // Only proceed if we were indeed trying to connect or just connected
                if (CurrentStatus == PolarH10Status.Connecting || CurrentStatus == PolarH10Status.Disconnected)
                { 
                    Log("Device connected.");
                    CurrentStatus = PolarH10Status.Connected;
                    StopRetryTimer();
                    // A connection resets the retry budget.
                    _retryCount = 0; 

                    Log($"Waiting {_delayBeforeStreamStart.TotalSeconds}s before starting stream...");
                    _ = Task.Run(async () => {
                        try {
                            // Use the token to allow cancellation during the delay
                            await Task.Delay(_delayBeforeStreamStart, cts.Token);
                            Log("Proceeding to start stream after delay.");
                            await EnsureStreamingAsync(cts.Token); 
                        } catch (OperationCanceledException) {
                            Log("Delay or stream start cancelled.");
                        }
                    }, cts.Token);
                }
                else
                {
                    Log($"Ignoring 'Connected' event because current status is {CurrentStatus}.");
                }
            }
            else // Disconnected
            {
                var previousStatus = CurrentStatus;
                Log($"Device disconnected (previous status: {previousStatus}).");

                // Disconnects from Connecting, Connected, Streaming or DeviceFound schedule a
                // retry. Any other state ignores them. Moving to Disconnected also withdraws the
                // adapter from BTDevice.
                if (previousStatus == PolarH10Status.Connected || previousStatus == PolarH10Status.Streaming || previousStatus == PolarH10Status.Connecting) {
                    CurrentStatus = PolarH10Status.Disconnected;
                    ScheduleRetry("Device disconnected unexpectedly");
                } else if (previousStatus == PolarH10Status.DeviceFound) {
                    // If disconnect happens *immediately* after finding the device (e.g., connection rejected)
                     CurrentStatus = PolarH10Status.Disconnected;
                     ScheduleRetry("Connection failed after device found"); 
                } 
                // Ignore disconnect if already Disconnected or Disabled or Error
            }
        }

        /// <summary>
        /// Does nothing when not connected or already streaming. The move to Streaming comes from
        /// the EcgStreamingStatusChanged event.
        /// </summary>
        private async Task EnsureStreamingAsync(CancellationToken cancellationToken)
        {
            if (_h10Client == null || !_h10Client.IsConnected || _h10Client.IsEcgStreaming || cancellationToken.IsCancellationRequested) return;

             try
            {
                Log("Attempting to start ECG stream...");
                bool success = await _h10Client.StartEcgStreamAsync(cancellationToken);
                 if (!success && !cancellationToken.IsCancellationRequested)
                 {
                    Log("Failed to start ECG stream.");
                    CurrentStatus = PolarH10Status.Connected; // Revert if failed
                     ScheduleRetry("Failed to start stream"); 
                 }
                 // Success case: ECGStreamingStatusChanged event will update status to Streaming
            }
            catch (OperationCanceledException) { Log("Stream start cancelled."); }
            catch (Exception ex)
            {
                Log($"Error starting ECG stream: {ex.Message}");
                 // Falls back to Connected if the link survived, otherwise to Error. Both paths
                 // then go through ScheduleRetry.
                 CurrentStatus = (_h10Client?.IsConnected ?? false) ? PolarH10Status.Connected : PolarH10Status.Error;
                ScheduleRetry($"Stream start error: {ex.Message}");
            }
        }

        private void H10Client_EcgStreamingStatusChanged(object sender, bool isStreaming)
        {
 var cts = _serviceCts;
             if (cts == null || cts.IsCancellationRequested) return; 

            if (isStreaming)
            {
                // Streaming is entered only from Connected. An event in any other state is logged
                // and ignored.
                if (CurrentStatus == PolarH10Status.Connected)
                {
                    Log("ECG streaming started.");
                    CurrentStatus = PolarH10Status.Streaming;
                    StopRetryTimer(); 
                    _retryCount = 0; 
                }
                else
                {
                     Log($"Ignoring 'Streaming=true' event because current status is {CurrentStatus}.");
                }
            }
            else // Stopped
            {
                 if (CurrentStatus == PolarH10Status.Streaming)
                {
                    Log("ECG streaming stopped.");
                     if (_h10Client?.IsConnected ?? false)
                    {
                         CurrentStatus = PolarH10Status.Connected;
                    }
                    else
                    {
                         CurrentStatus = PolarH10Status.Disconnected;
                         ScheduleRetry("Stream stopped due to disconnect"); 
                    }
                }
            }
        }

        /// <summary>
        /// At most one retry is pending at a time. _retryCount counts only retries actually
        /// scheduled, and is reset by StartAsync, Connected or Streaming. With MaxRetries = 5, the
        /// sixth request ends in Error.
        /// </summary>
        private void ScheduleRetry(string reason)
        {
            // Use lock for thread safety when checking/creating timer and incrementing count
            lock (_lock) {
                var cts = _serviceCts;
                if (cts == null || cts.IsCancellationRequested || _isDisposed)
                {
                    Log($"Retry skipped (service stopping/stopped): {reason}");
                    return;
                }

                // Check if a timer is already pending
                if (_retryTimer != null)
                 {
                    Log($"Retry already scheduled, ignoring new request: {reason}");
                    return; // Don't reschedule if already waiting
                 }
                
                _retryCount++; // Increment only when actually scheduling
                if (_retryCount > MaxRetries) 
                {
                    Log($"Max retries ({MaxRetries}) reached for: {reason}. Setting status to Error.");
                    CurrentStatus = PolarH10Status.Error; 
                    if (BTDevice.bleEcgDevice == _h10Adapter) {
                       BTDevice.bleEcgDevice = null; // Ensure device is removed on terminal error
                    }
                    return; // Stop retrying
                }

                // One-shot timer with an infinite period. Its state is the token current at
                // scheduling, so a stopped run's retry stays cancelled.
                Log($"Scheduling retry attempt {_retryCount}/{MaxRetries} in {RetryDelay.TotalSeconds}s due to: {reason}");
                
                // Create the timer within the lock, passing the token as state
                _retryTimer = new Timer(
                    RetryCallback, // Callback method
                    cts.Token,     // State object (the token)
                    RetryDelay,    // Wait time before first call
                    Timeout.InfiniteTimeSpan // Don't use periodic polling
                );
            }
        }

         /// <summary>
         /// Runs on a thread-pool thread. The timer is cleared first so a failure in this retry can
         /// schedule the next one.
         /// </summary>
         private void RetryCallback(object state)
        {
            // Get token from state object
            var cancellationToken = state is CancellationToken ct ? ct : CancellationToken.None;
            
             // Use lock when disposing timer
             lock(_lock) {
                _retryTimer?.Dispose(); // Dispose timer now it's fired
                _retryTimer = null;
             }

             if (cancellationToken.IsCancellationRequested  || _isDisposed)
            {
                Log("Retry cancelled or service disposed.");
                return;
            }

            // The count was already incremented when this retry was scheduled.
            Log($"Executing retry attempt {_retryCount}."); // Log the count that led to this retry

             // Start the scan/connection process again in background
             _ = Task.Run(() => StartScanOrConnectAsync(cancellationToken), cancellationToken);
        }

         private void StopRetryTimer()
         {
             lock(_lock) {
                _retryTimer?.Dispose();
                _retryTimer = null;
             }
         }

        // Public method to stop the service explicitly
        public async Task StopAsync()
        {
            await StopInternalAsync();
        }

        private async Task StopInternalAsync()
        {
            CancellationTokenSource ctsToDispose = null;
            PolarH10Client clientToDispose = null;

            lock(_lock) {
                // Returns early only when fully stopped. A service in Error still gets the full
                // cleanup.
                if (_serviceCts == null && _currentStatus == PolarH10Status.Disabled) {
                    Log("Service already stopped or disabled.");
                    return; // Already stopped
                }
                Log("Stopping service...");
            }
            
            // Cleared before cancelling, so no retry fires on a stopping service.
            StopRetryTimer(); // Stop retry timer first

            lock(_lock) {
                if (_serviceCts != null) {
                    if (!_serviceCts.IsCancellationRequested) {
                        try { _serviceCts?.Cancel(); } catch (ObjectDisposedException) {}
                    }
                    ctsToDispose = _serviceCts;
                    // A null _serviceCts makes the event handlers and ScheduleRetry return early.
                    _serviceCts = null; // Nullify the field
                }
                
                // Get client reference and nullify fields inside lock
                clientToDispose = _h10Client;
                _h10Client = null;
                PolarH10Adapter adapterToRemove = _h10Adapter;
                _h10Adapter = null;
                
                // Ensure global device reference is cleared *before* final status change
                if (adapterToRemove != null && BTDevice.bleEcgDevice == adapterToRemove) {
                   Log("Removing PolarH10Adapter from BTDevice.bleEcgDevice during service stop.");
                   BTDevice.bleEcgDevice = null; 
                }
                // Error is kept so it stays visible after stop. By now _h10Adapter is null, so the
                // setter cannot republish it.
                if (CurrentStatus != PolarH10Status.Error) {
                     CurrentStatus = PolarH10Status.Disabled;
                 }
            }

            // Dispose H10 client outside lock if it exists
            if (clientToDispose != null) {
                Log("Disposing H10 client...");
                // Disposal waits at most 4 seconds. On timeout it keeps running in the background
                // while stop continues.
                try {
                     // Run disposal on thread pool with timeout
                    await Task.Run(() => clientToDispose.Dispose()).WaitAsync(TimeSpan.FromSeconds(4));
                } catch (TimeoutException) {
                     Log("Warning: Timeout waiting for H10 client disposal during stop.");
                } catch (Exception ex) {
                     Log($"Error disposing H10 client: {ex.Message}");
                }
            }
            
             // Disposed last, after the client whose tasks may still hold its token.
             ctsToDispose?.Dispose();


            Log("Service stopped.");
        }

        public void Dispose()
        {
             Dispose(true);
             GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
             if (_isDisposed) return;

            if (disposing)
            {
                Log("Disposing service...");
                try
                {
                    // Wait with a timeout returns false rather than throwing. A slow stop simply
                    // falls through to the cleanup below.
                    StopInternalAsync().Wait(TimeSpan.FromSeconds(5)); 
                }
                catch (Exception ex) { Log($"Error during Dispose->StopInternalAsync: {ex.Message}"); }
                finally
                {
                    StopRetryTimer(); // Ensure timer is disposed
                    
                    // Dispose client and CTS in case StopInternal timed out/failed
                    _serviceCts?.Dispose();
                    // Both fields are null after a finished stop, so these act only when stop did
                    // not complete in time.
                    _h10Client?.Dispose();
                }
            }

            // Set last, so StopInternalAsync above still runs. Retries during stop are blocked by
            // the cancelled token instead.
            _isDisposed = true;
            Log("Service disposed.");
        }
    }
}
