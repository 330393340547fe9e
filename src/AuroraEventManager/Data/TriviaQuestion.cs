using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AuroraEventManager.Data
{
    [Serializable]
    public class TriviaQuestion
    {
        public string Question { get; set; }
        public string Category { get; set; }
        public List<string> AcceptedAnswers { get; set; }

        public TriviaQuestion()
        {
            AcceptedAnswers = new List<string>();
        }

        public TriviaQuestion(string question, string category, params string[] acceptedAnswers)
        {
            Question = question;
            Category = category;
            AcceptedAnswers = acceptedAnswers.ToList();
        }

        /// <summary>
        /// Returns false for null, empty or whitespace-only messages before any normalizing.
        /// </summary>
        public bool IsCorrectAnswer(string answer)
        {
            if (string.IsNullOrWhiteSpace(answer)) return false;

            // Normalize: lowercase, strip punctuation, collapse whitespace. Substring
            // matching (not exact equality) so players can answer conversationally —
            // e.g. "Honey!" still matches the accepted answer "Honey".
            string normalizedAnswer = " " + Normalize(answer) + " ";

            // Any one accepted answer is enough, checked in list order.
            foreach (var accepted in AcceptedAnswers)
            {
                string normalizedAccepted = Normalize(accepted);
                // An accepted answer made only of punctuation normalizes to empty and would
                // otherwise match every message.
                if (normalizedAccepted.Length == 0) continue;

                // Whole-word substring match (with padding) so "ash" doesn't
                // accidentally match "flash" or "cash".
                if (normalizedAnswer.Contains(" " + normalizedAccepted + " "))
                    return true;
            }

            return false;
        }

        private static string Normalize(string s)
        {
            // ToLowerInvariant keeps matching independent of the server's culture.
            s = s.Trim().ToLowerInvariant();

            // Replace any non letter/digit char with a space, then collapse runs of
            // whitespace into a single space. This way "a,d,d)" becomes "a d d" and
            // trailing punctuation no longer wedges letters together.
            var chars = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
                chars.Append(char.IsLetterOrDigit(c) ? c : ' ');

            // For "  Honey!! " the result is "honey"; the trim removes the spaces left where
            // punctuation stood.
            return Regex.Replace(chars.ToString(), @"\s+", " ").Trim();
        }
    }
}
