// Stand-in for System.Speech (Mono has none): SpeechSynthesizer hands the speaking on to espeak-ng,
// which writes a WAV file that is then copied into the output stream.
using System.Diagnostics;
using System.IO;

namespace System.Speech.Synthesis
{
    public class SpeechSynthesizer : IDisposable
    {
        Stream output;

        public void SetOutputToWaveStream(Stream audioDestination) => output = audioDestination;

        public void SetOutputToNull() => output = null;

        public void Dispose() => output = null;

        public void Speak(string textToSpeak)
        {
            string wav = Path.GetTempFileName();
            try
            {
                var info = new ProcessStartInfo("espeak-ng", "--stdin -w \"" + wav + "\"") { UseShellExecute = false, RedirectStandardInput = true };
                using (var espeak = Process.Start(info))
                {
                    espeak.StandardInput.Write(textToSpeak);
                    espeak.StandardInput.Close();
                    espeak.WaitForExit();
                }
                if (output != null)
                    using (var file = File.OpenRead(wav)) file.CopyTo(output);
            }
            finally { File.Delete(wav); }
        }
    }
}
