// Stands in for System.Speech.Recognition (Windows desktop speech recognition) off Windows, where
// Mono has no System.Speech. Only the members LocalSpeech calls. There is one installed
// recognizer (en-US). The "microphone" is the text file named by the environment variable
// ORACLE_SPEECH_PHRASES: each line is one spoken phrase, heard in order; lines appended later are
// heard as they arrive. A phrase is recognized when a loaded grammar accepts it: a dictation
// grammar accepts any words, a choices grammar one of its choices (case-insensitive).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Speech.Recognition
{
    /// <summary>Recognition runs until cancelled whichever mode is asked for.</summary>
    public enum RecognizeMode { Single = 0, Multiple = 1 }

    public sealed class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) { Culture = culture; }
        public CultureInfo Culture { get; private set; }
    }

    public sealed class Choices
    {
        internal readonly List<string> Phrases = new List<string>();
        public Choices(params string[] phrases) { Phrases.AddRange(phrases); }
    }

    public class GrammarBuilder
    {
        internal readonly Choices Choices;
        public GrammarBuilder(Choices alternateChoices) { Choices = alternateChoices; }
        public CultureInfo Culture { get; set; }
    }

    public class Grammar
    {
        readonly GrammarBuilder builder;
        internal Grammar() { }
        public Grammar(GrammarBuilder builder) { this.builder = builder; }
        /// <summary>The text this grammar recognizes for a heard phrase, or null.</summary>
        internal virtual string Accept(string heard)
        {
            // A choice is matched only by whole-text equality, ignoring case, against the typed
            // phrase, with no scoring or partial matches.
            return builder.Choices.Phrases.FirstOrDefault(p => string.Equals(p, heard, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class DictationGrammar : Grammar
    {
        public DictationGrammar() { }
        internal override string Accept(string heard) { return heard; }
    }

    public sealed class RecognitionResult
    {
        internal RecognitionResult(string text) { Text = text; }
        /// <summary>
        /// The result here carries only the recognized text, unlike the System.Speech class, which
        /// also exposes values such as Confidence and the recognized Words.
        /// </summary>
        public string Text { get; private set; }
    }

    public sealed class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result) { Result = result; }
        public RecognitionResult Result { get; private set; }
    }

    public sealed class RecognizeCompletedEventArgs : EventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled) { Error = error; Cancelled = cancelled; }
        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        const string PhrasesVariable = "ORACLE_SPEECH_PHRASES";
        readonly object gate = new object();
        readonly List<Grammar> grammars = new List<Grammar>();
        string input;
        Thread listener;
        volatile bool cancelled;
        bool disposed;

        /// <summary>
        /// Only the null check is made and the recognizer's culture is otherwise ignored, whereas
        /// in System.Speech the engine is created for the recognizer that recognizerInfo describes.
        /// </summary>
        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo)
        {
            if (recognizerInfo == null) throw new ArgumentNullException("recognizerInfo");
        }
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            // This stub always reports exactly one en-US recognizer, unlike System.Speech, which
            // lists the recognizers actually installed on the machine.
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(CultureInfo.GetCultureInfo("en-US")) });
        }

        public void LoadGrammar(Grammar grammar)
        {
            if (grammar == null) throw new ArgumentNullException("grammar");
            lock (gate) { Alive(); grammars.Add(grammar); }
        }

        public void SetInputToDefaultAudioDevice()
        {
            var path = Environment.GetEnvironmentVariable(PhrasesVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new InvalidOperationException("No audio input device is available.");
            lock (gate) { Alive(); input = path; }
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            lock (gate)
            {
                Alive();
                if (input == null) throw new InvalidOperationException("Set the recognizer input first.");
                if (grammars.Count == 0) throw new InvalidOperationException("Load a grammar first.");
                if (listener != null) throw new InvalidOperationException("Recognition is already running.");
                cancelled = false;
                listener = new Thread(Listen) { IsBackground = true, Name = "Speech stand-in" };
                listener.Start();
            }
        }

        public void RecognizeAsyncCancel() { cancelled = true; }

        void Listen()
        {
            Exception error = null;
            try
            {
                long offset = 0;
                var pending = "";
                while (!cancelled)
                {
                    string text;
                    using (var stream = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (stream.Length < offset) offset = 0;
                        stream.Position = offset;
                        text = new StreamReader(stream).ReadToEnd();
                        offset = stream.Length;
                    }
                    pending += text;
                    int end;
                    while (!cancelled && (end = pending.IndexOf('\n')) >= 0)
                    {
                        var heard = pending.Substring(0, end).Trim();
                        pending = pending.Substring(end + 1);
                        if (heard.Length == 0) continue;
                        // About the time it takes to say a short phrase.
                        Thread.Sleep(300);
                        if (cancelled) break;
                        string recognized = null;
                        lock (gate) foreach (var grammar in grammars) if ((recognized = grammar.Accept(heard)) != null) break;
                        if (recognized == null) continue;
                        var handler = SpeechRecognized;
                        if (handler != null) handler(this, new SpeechRecognizedEventArgs(new RecognitionResult(recognized)));
                    }
                    Thread.Sleep(200);
                }
            }
            catch (Exception failure) { error = failure; }
            finally
            {
                lock (gate) listener = null;
                var completed = RecognizeCompleted;
                if (completed != null) completed(this, new RecognizeCompletedEventArgs(error, error == null && cancelled));
            }
        }

        void Alive() { if (disposed) throw new ObjectDisposedException("SpeechRecognitionEngine"); }

        public void Dispose()
        {
            Thread running;
            lock (gate) { disposed = true; running = listener; }
            cancelled = true;
            if (running != null && running != Thread.CurrentThread) running.Join(2000);
        }
    }
}
