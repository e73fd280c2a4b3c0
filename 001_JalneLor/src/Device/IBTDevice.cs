/*
 * Contract for a serial-port-style device link: port name and open state, byte, line and text
 * reads and writes, discarding the input and output buffers, and disposal, plus battery and
 * version properties, a voltage query and a BIA-device check.
 */
namespace JalneLor.Device
{
    public interface IBTDevice
    {
        string Version
        {
            get;
            set;
        }
        float Battery
        {
            get;
            set;
        }
        string PortName
        {
            get;
            set;
        }
        bool IsOpen
        {
            get;
        }
        int BytesToRead
        {
            get;
        }

        void Open();

        int ReadByte();

        string ReadExisting();

        string ReadLine();

        void WriteLine(string text);

        void Write(string command);

        void DiscardInBuffer();

        void DiscardOutBuffer();

        void DisposePort();

        void Dispose();

        bool GetVoltage();

        bool IsBiaDevice();
    }
}
