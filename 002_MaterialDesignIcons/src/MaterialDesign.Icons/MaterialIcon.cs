namespace MaterialDesign.Icons
{
    // The icons the program shows, each with its name in the Material Design Icons font.
    public enum MaterialIcon
    {
        [IconFontName("alert")]
        Alert,

        [IconFontName("alert-circle")]
        AlertCircle,

        [IconFontName("alert-octagon")]
        AlertOctagon,

        [IconFontName("arrow-down-bold")]
        ArrowDownBold,

        [IconFontName("arrow-up-bold")]
        ArrowUpBold,

        [IconFontName("bluetooth")]
        Bluetooth,

        [IconFontName("bluetooth-connect")]
        BluetoothConnect,

        [IconFontName("bluetooth-off")]
        BluetoothOff,

        [IconFontName("bluetooth-settings")]
        BluetoothSettings,

        [IconFontName("check-circle")]
        CheckCircle,

        [IconFontName("close-circle")]
        CloseCircle,

        [IconFontName("fan")]
        Fan,

        [IconFontName("heart-pulse")]
        HeartPulse,

        [IconFontName("help-circle-outline")]
        HelpCircleOutline,

        [IconFontName("information-outline")]
        InformationOutline,

        [IconFontName("lungs")]
        Lungs,

        [IconFontName("metronome")]
        Metronome,

        [IconFontName("plus")]
        Plus,

        [IconFontName("pulse")]
        Pulse,

        [IconFontName("sine-wave")]
        SineWave,

        [IconFontName("stop")]
        Stop,

        [IconFontName("usb")]
        Usb,

        [IconFontName("usb-off")]
        UsbOff
    }
}
