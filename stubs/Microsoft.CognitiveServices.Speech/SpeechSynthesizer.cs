// Stands in for Microsoft.CognitiveServices.Speech.SpeechSynthesizer and its result (cloud speech service, not
// served): without the service every synthesis ends Canceled and produces no audio, which the program treats like
// a missing internet connection.
using System;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public enum ResultReason
    {
        Canceled,
        SynthesizingAudioCompleted
    }

    public class SpeechSynthesisResult : IDisposable
    {
        internal SpeechSynthesisResult(ResultReason reason)
        {
            Reason = reason;
        }

        public ResultReason Reason { get; }

        public void Dispose()
        {
        }
    }

    public class SpeechSynthesizer : IDisposable
    {
        public SpeechSynthesizer(SpeechConfig speechConfig, AudioConfig audioConfig)
        {
        }

        public Task<SpeechSynthesisResult> SpeakSsmlAsync(string ssml)
        {
            return Task.FromResult(new SpeechSynthesisResult(ResultReason.Canceled));
        }

        public void Dispose()
        {
        }
    }
}
