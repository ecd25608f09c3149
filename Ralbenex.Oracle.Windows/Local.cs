using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Speech.Recognition;
using Ralbenex.Oracle.Transport;

namespace Ralbenex.Oracle.Windows
{
    /// <summary>An installed speech recognition language: Id is the culture name the page sends back.</summary>
    public sealed class SpeechLanguage
    {
        public string Id;
        public string Name;
    }

    /// <summary>
    /// Windows speech recognition from the default microphone. Dictation types what is said;
    /// commands mode knows a fixed list of phrases. Nothing is recognized after Stop.
    /// </summary>
    public sealed class LocalSpeech : IDisposable
    {
        private static readonly string[] Commands = { "enter", "backspace", "scroll up", "scroll down", "click", "double click", "right click", "stop listening", "block all access" };
        private readonly object gate = new object();
        private SpeechRecognitionEngine engine;
        private volatile bool stopped;

        /// <summary>An empty list when Windows has no recognizer; it never throws.</summary>
        public static SpeechLanguage[] Languages()
        {
            try {
                return SpeechRecognitionEngine.InstalledRecognizers().Select(r => r.Culture).GroupBy(c => c.Name)
                    .Select(g => new SpeechLanguage { Id = g.Key, Name = g.First().DisplayName }).Take(32).ToArray();
            } catch { return new SpeechLanguage[0]; }
        }

        /// <summary>
        /// Callbacks arrive on a recognizer thread. "stop listening" and the end of recognition
        /// call finished, "block all access" calls completed, a recognizer error calls failed.
        /// </summary>
        public void Start(string mode, string language, Action<VoiceInput> input, Action finished, Action completed, Action failed)
        {
            if (mode != "dictation" && mode != "commands") throw new ArgumentException("Choose dictation or commands.");
            var recognizer = SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault(r => r.Culture.Name == language);
            if (recognizer == null) throw new InvalidOperationException("Install that Windows speech recognition language first.");
            lock (gate)
            {
                if (engine != null || stopped) throw new InvalidOperationException("Use a new recognizer for each voice session.");
                var started = new SpeechRecognitionEngine(recognizer);
                try {
                    // A command grammar must be in the recognizer's language, not the UI culture.
                    started.LoadGrammar(mode == "dictation" ? new DictationGrammar() : new Grammar(new GrammarBuilder(new Choices(Commands)) { Culture = recognizer.Culture }));
                    started.SpeechRecognized += (sender, e) => {
                        if (stopped) return;
                        var text = e.Result.Text.Trim();
                        if (mode == "dictation") {
                            var typed = new VoiceInput { Action = VoiceAction.Text, Text = text };
                            if (typed.Valid()) input(typed);
                            return;
                        }
                        switch (text.ToLowerInvariant()) {
                        case "stop listening": finished(); return;
                        case "block all access": completed(); return;
                        case "enter": input(new VoiceInput { Action = VoiceAction.Enter }); return;
                        case "backspace": input(new VoiceInput { Action = VoiceAction.Backspace }); return;
                        case "scroll up": input(new VoiceInput { Action = VoiceAction.ScrollUp }); return;
                        case "scroll down": input(new VoiceInput { Action = VoiceAction.ScrollDown }); return;
                        case "click": input(new VoiceInput { Action = VoiceAction.Click }); return;
                        case "double click": input(new VoiceInput { Action = VoiceAction.DoubleClick }); return;
                        case "right click": input(new VoiceInput { Action = VoiceAction.RightClick }); return;
                        }
                    };
                    started.RecognizeCompleted += (sender, e) => {
                        if (stopped || e.Cancelled) return;
                        if (e.Error != null) failed(); else finished();
                    };
                    started.SetInputToDefaultAudioDevice();
                    started.RecognizeAsync(RecognizeMode.Multiple);
                    engine = started;
                } catch { started.Dispose(); throw; }
            }
        }

        public void Stop()
        {
            stopped = true;
            lock (gate) if (engine != null) engine.RecognizeAsyncCancel();
        }

        public void Dispose()
        {
            Stop();
            lock (gate) { if (engine != null) engine.Dispose(); engine = null; }
        }
    }

    /// <summary>
    /// A local file chosen for sending. The choice is remembered by length, write time and
    /// SHA-256, and the file is refused at send time if any of them changed.
    /// </summary>
    public sealed class LocalFileSelection
    {
        private readonly string path, digest;
        private readonly DateTime written;

        private LocalFileSelection(string path, string name, long length, DateTime written, string digest)
        {
            this.path = path; Name = name; Length = length; this.written = written; this.digest = digest;
        }

        public string Name { get; private set; }
        public long Length { get; private set; }

        /// <summary>The same rules as a file offer: at most 100 MiB, a plain name of up to 180 characters.</summary>
        public static LocalFileSelection Choose(string path)
        {
            var info = new FileInfo(Path.GetFullPath(path));
            if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidOperationException("Choose an existing local file.");
            string digest = Digest(info.FullName);
            info.Refresh();
            new FileOffer { Id = Guid.NewGuid(), Name = info.Name, Length = info.Length, Digest = digest }.Validate();
            return new LocalFileSelection(info.FullName, info.Name, info.Length, info.LastWriteTimeUtc, digest);
        }

        public string ConfirmUnchanged()
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != Length || info.LastWriteTimeUtc != written || Digest(path) != digest)
                throw new InvalidOperationException("The prepared file changed after it was chosen. Choose it again.");
            return path;
        }

        private static string Digest(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > FileOffer.MaxBytes) throw new InvalidDataException("Choose a file no larger than 100 MiB.");
                using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
            }
        }
    }
}
