// Stands in for Microsoft.CognitiveServices.Speech.Audio.AudioConfig (cloud speech service, not served): where the
// audio would go; nothing is played or written.
namespace Microsoft.CognitiveServices.Speech.Audio
{
    public class AudioConfig
    {
        private AudioConfig()
        {
        }

        public static AudioConfig FromDefaultSpeakerOutput()
        {
            return new AudioConfig();
        }

        public static AudioConfig FromWavFileOutput(string filename)
        {
            return new AudioConfig();
        }
    }
}
