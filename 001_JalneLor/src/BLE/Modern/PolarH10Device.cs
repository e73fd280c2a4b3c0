/*
 * Holds an immutable scan result: the device name, its Bluetooth address and its signal strength
 * in dBm, with a one-line text form.
 */
namespace JalneLor.BLE.Modern
{
    public class PolarH10ScanResult
    {
        public string Name { get; }
        public ulong BluetoothAddress { get; }
        public short Rssi { get; }

        public PolarH10ScanResult(string name, ulong bluetoothAddress, short rssi)
        {
            Name = name;
            BluetoothAddress = bluetoothAddress;
            Rssi = rssi;
        }

        /// <summary>
        /// The address prints as a plain decimal integer.
        /// </summary>
        public override string ToString() => $"{Name} [{BluetoothAddress}] ({Rssi} dBm)";
    }
}
