// Stand-in for Windows' System.Speech (not part of Mono): only the members the overlays call.
// Each spoken text is written as one line on standard error ("speech: <text>"), then
// SpeakCompleted is raised as the real synthesizer does when it finishes.
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        public string Name { get { return "Stand-in voice"; } }
    }

    public class Prompt
    {
        internal readonly string Text;
        internal Prompt(string text) { Text = text; }
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Exception error, bool cancelled, Prompt prompt)
            : base(error, cancelled, prompt) { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        readonly VoiceInfo voice = new VoiceInfo();
        public int Rate { get; set; }
        public VoiceInfo Voice { get { return voice; } }
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        public void SetOutputToDefaultAudioDevice() { }

        public Prompt SpeakAsync(string textToSpeak)
        {
            var prompt = new Prompt(textToSpeak);
            Task.Run(() =>
            {
                Exception error = null;
                try { Console.Error.WriteLine("speech: " + textToSpeak); }
                catch (Exception failure) { error = failure; }
                var done = SpeakCompleted;
                if (done != null) done(this, new SpeakCompletedEventArgs(error, false, prompt));
            });
            return prompt;
        }

        public void SpeakAsyncCancelAll() { }
        public void Dispose() { }
    }
}
