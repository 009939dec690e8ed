using System.Collections.Generic;

namespace IxreTro {
    internal static partial class Outlook {
        public class RecipientSuggestion {
            public string email;
            public string name;
            public string source;
            public int count;
        }

        /// <summary>
        /// When limited is true, contacts may be only part of the possible suggestions.
        /// </summary>
        private class SuggestionResult {
            public bool limited;
            public List<RecipientSuggestion> contacts = new List<RecipientSuggestion>();
        }

        /// <summary>
        /// Per-folder arrays are parallel: positions[i] and done[i] describe the same folder, and
        /// indexPositions/indexDone do the same for the separate index pass, so each pair must
        /// share a length.
        /// </summary>
        private sealed class SearchCursor {
            public string scope { get; set; }
            public string folders { get; set; }
            public string cutoff { get; set; }
            public int[] positions { get; set; }
            public bool[] done { get; set; }
            public int next { get; set; }
            public int[] indexPositions { get; set; }
            public bool[] indexDone { get; set; }
            public bool indexFailed { get; set; }
        }
    }
}
