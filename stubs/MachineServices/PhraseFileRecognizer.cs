// Stand-in for the operating system's speech recogniser, which can't be had here: what it hears
// is the phrases of a text file, one a line (phrases.txt beside it, or the file the
// VELLETRA_VOICE_PHRASES setting names), read each time a listening mode is chosen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velletra.Comm;

namespace Velletra.SystemProxy.Stubs
{
    public class PhraseFileRecognizer : IVoiceController
    {
        private readonly List<string> keywords = new List<string>();

        public event Action<VoiceResult> responseAction;

        public void AddKeyword(string newKeyword)
        {
            keywords.Add(newKeyword);
        }

        /// <summary>
        /// Dictation gives every phrase; keyword mode gives each added keyword that a phrase holds
        /// as a word; the off mode hears nothing.
        /// </summary>
        public void ChangeModes(VoiceMode mode)
        {
            if (mode == VoiceMode.Off)
                return;
            var file = Environment.GetEnvironmentVariable("VELLETRA_VOICE_PHRASES") ?? Path.Combine(AppContext.BaseDirectory, "phrases.txt");
            foreach (var phrase in File.ReadAllLines(file))
            {
                var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var heard = mode == VoiceMode.Dictation ? new[] { phrase }
                    : keywords.Where(k => words.Contains(k, StringComparer.OrdinalIgnoreCase));
                foreach (var text in heard)
                    responseAction?.Invoke(new VoiceResult { Mode = mode, Text = text });
            }
        }
    }
}
