// Stands in for Microsoft.CognitiveServices.Speech.SpeechConfig (cloud speech service, not served): holds what the
// program sets; no service is contacted.
namespace Microsoft.CognitiveServices.Speech
{
    public class SpeechConfig
    {
        private SpeechConfig()
        {
        }

        public string SpeechSynthesisLanguage { get; set; }

        public string SpeechSynthesisVoiceName { get; set; }

        public static SpeechConfig FromSubscription(string subscriptionKey, string region)
        {
            return new SpeechConfig();
        }
    }
}
