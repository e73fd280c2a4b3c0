/*
 * Operating modes of the measurement board, from idle through streaming, BIA and service.
 */
namespace JalneLor.Device
{
    internal enum BoardMode
    {
        IDLE,

        STREAMING_PPG_ECG,

        STREAMING_EL_CHECK,

        MEASURING_BIA,

        COMPLETED_BIA,

        SERVICE,

        STREAMING_DYN
    }

}
