/*
 * Plays Czech speech in four ways. It can send an embedded SSML resource to Azure Speech, speak a
 * filled-in SSML template directly, play a pre-recorded WAV under Audio\CZ, or render the template
 * once into a WAV cached in the app data folder and replay it from there. All synthesis paths
 * share the one static SpeechConfig. Each path swallows every exception, so a failed network call
 * or a missing file plays nothing and no error reaches the caller.
 */
using System;
using System.IO;
using System.Media;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using JalneLor.Crypto;

namespace JalneLor.Speech
{
    class TTS
    {
        /// <summary>
        /// {{TEXT}} and {{RATE}} are filled by plain string replacement, and the rate is a
        /// percentage change: a rate of 10 gives rate="10%" and -20 gives rate="-20%".
        /// </summary>
        internal static readonly string ssml = "<speak xmlns=\"http://www.w3.org/2001/10/synthesis\" xmlns:mstts=\"http://www.w3.org/2001/mstts\" xmlns:emo=\"http://www.w3.org/2009/10/emotionml\" version=\"1.0\" xml:lang=\"cs-CZ\"><voice name=\"cs-CZ-VlastaNeural\"><prosody rate=\"{{RATE}}%\" pitch=\"0%\">{{TEXT}}</prosody></voice></speak>";
        /// <summary>
        /// Every synthesizer made here uses this one instance, so the language and voice that Speak
        /// and SpeakCached set on each call change it for all other callers too.
        /// </summary>
        internal static readonly SpeechConfig config = SpeechConfig.FromSubscription("YOUR_SPEECH_SUBSCRIPTION_KEY", "germanywestcentral");

        /// <summary>
        /// Speaks the SSML stored in the embedded resource named by xml to the default speaker; a
        /// missing resource or a failed synthesis is caught and produces no sound.
        /// </summary>
        internal static async Task SpeakXnl(string xml)
        {
            try
            {
                using (SpeechSynthesizer synthesizer = new SpeechSynthesizer(config, AudioConfig.FromDefaultSpeakerOutput()))
                {
                    var ssml = GetResourceString(xml);
                    using (SpeechSynthesisResult speechSynthesisResult = await synthesizer.SpeakSsmlAsync(ssml))
                    {
                        // Only a completed synthesis is logged; cancelled or failed results are
                        // dropped without a message.
                        if (speechSynthesisResult.Reason == ResultReason.SynthesizingAudioCompleted)
                        {
                            Console.WriteLine($"Speech synthesized to speaker for text [{xml}]");
                        }
                    }
                };
            }
            catch (Exception)
            {
                //no internet
            }
        }

        /// <summary>
        /// Returns at once; a thread-pool task plays the local recording whose name is text, not
        /// synthesized speech.
        /// </summary>
        internal static void SpeakFaF(string text, int rate = 0)
        {
            Task.Run(() =>
            {
                SpeakLocal(text);
            });
        }

        private static async Task Speak(string text, int rate = 0)
        {
            try
            {
                config.SpeechSynthesisLanguage = "cs-CZ";
                config.SpeechSynthesisVoiceName = "cs-CZ-VlastaNeural";
                using (SpeechSynthesizer synthesizer = new SpeechSynthesizer(config, AudioConfig.FromDefaultSpeakerOutput()))
                {
                    using (SpeechSynthesisResult speechSynthesisResult = await synthesizer.SpeakSsmlAsync(ssml.Replace("{{TEXT}}", text).Replace("{{RATE}}", rate.ToString())))
                    {
                        if (speechSynthesisResult.Reason == ResultReason.SynthesizingAudioCompleted)
                        {
                            Console.WriteLine($"Speech synthesized to speaker for text [{text}]");
                        }
                    }
                };
            }
            catch (Exception)
            {
                //no internet
            }
        }

        /// <summary>
        /// Looks for Audio\CZ\&lt;filename&gt;.wav relative to the working directory;
        /// SoundPlayer.Play returns without waiting for playback, and a missing file or a playback
        /// error is ignored.
        /// </summary>
        internal static void SpeakLocal(string filename)
        {
            try
            {
                string path = Path.Combine(@"Audio\CZ", filename) + ".wav";
                if (File.Exists(path))
                {
                    new SoundPlayer(path).Play();
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The cache key is the SHA-256 of the whole filled SSML, so the same text at a different
        /// rate gets its own file. Only the first request for a given document calls the service,
        /// and later ones replay the stored WAV.
        /// </summary>
        private static async Task SpeakCached(string text, int rate = 0)
        {
            try
            {
                config.SpeechSynthesisLanguage = "cs-CZ";
                config.SpeechSynthesisVoiceName = "cs-CZ-VlastaNeural";
                string ssmlDoc = ssml.Replace("{{TEXT}}", text).Replace("{{RATE}}", rate.ToString());
                var fileName = Hash.GetSHA256(System.Text.Encoding.UTF8.GetBytes(ssmlDoc));
                var cachePath = Path.Combine(BTModel.AppDataFolder(),@"audio");
                Directory.CreateDirectory(cachePath);
                var file = Path.Combine(cachePath, fileName)+".wav";

                // The synthesizer writes straight into the cache file through its WAV file output.
                if (!File.Exists(file))
                {
                    using (SpeechSynthesizer synthesizer = new SpeechSynthesizer(TTS.config, AudioConfig.FromWavFileOutput(file)))
                    {
                        using (SpeechSynthesisResult speechSynthesisResult = await synthesizer.SpeakSsmlAsync(ssmlDoc))
                        {
                        }
                    }
                }

                // Checked again so that nothing is played if no file was written.
                if (File.Exists(file))
                {
                    new SoundPlayer(file).Play();
                }
            }
            catch (Exception)
            {
                //no internet
            }
        }

        /// <summary>
        /// Reads the manifest resource JalneLor.Speech.&lt;name&gt; as text from the assembly that
        /// holds MainWindow; if no such resource exists, the stream is null and the StreamReader
        /// constructor throws.
        /// </summary>
        internal static string GetResourceString(string name)
        {
            using (StreamReader streamReader = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("JalneLor.Speech." + name)!))
            {
                return streamReader.ReadToEnd();
            }
        }
    }
}
