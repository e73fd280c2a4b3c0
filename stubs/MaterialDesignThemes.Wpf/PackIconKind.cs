// Stands in for MaterialDesignThemes.Wpf.PackIconKind (package not served): only the kinds the program names.
// Each name is also a Material.Icons.MaterialIconKind, whose path data PackIcon draws.
namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Alert,
        AlertCircle,
        AlertOctagon,
        ArrowDownBold,
        ArrowUpBold,
        Bluetooth,
        BluetoothConnect,
        BluetoothOff,
        BluetoothSettings,
        CheckCircle,
        CloseCircle,
        Fan,
        HeartPulse,
        HelpCircleOutline,
        InformationOutline,
        Lungs,
        Metronome,
        Plus,
        Pulse,
        SineWave,
        Stop,
        Usb,
        UsbOff
    }
}
