using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BRIREREL.Models.Showroom
{
    // UNDO/REDO: JSON snapshots of the document. The stack is capped by state count and
    // by TOTAL characters; the oldest states are dropped first.
    public class ShowroomHistory
    {
        private const int MaxStates = 100;
        public const long MaxTotalChars = 25_000_000;
        // Debounce churn does not count as a change (ToJson stamps UpdatedAt fresh each
        // call, so two identical documents serialise differently by design).
        private static readonly System.Text.RegularExpressions.Regex UpdatedAtPattern = 
            new System.Text.RegularExpressions.Regex("\"updatedAt\":\"[^\"]*\",?", System.Text.RegularExpressions.RegexOptions.Compiled);
        private readonly List<string> _states = new();

        /// <summary>
        /// -1 only while the history is empty; otherwise this is the position of the current state.
        /// </summary>
        private int _index = -1;

        private long _totalChars;
        public long TotalChars => _totalChars;

        public int Count => _states.Count;
        public bool CanUndo => _index > 0;
        public bool CanRedo => _index >= 0 && (_index < _states.Count - 1);

        public void Reset(ShowroomDocument? doc)
        {
            _states.Clear();
            _totalChars = 0;
            _index = -1;
            if (doc is not null) Push(doc);
        }

        /// <summary>
        /// A push equal to the current state, once updatedAt is stripped, is skipped. A new state
        /// discards every redo state after _index.
        /// </summary>
        public void Push(ShowroomDocument doc)
        {
            var json = doc.ToJson();
            if (_index >= 0 && Normalise(_states[_index]) == Normalise(json)) return;
            while (_index < _states.Count - 1)
            {
                _totalChars -= _states[_states.Count - 1].Length;
                _states.RemoveAt(_states.Count - 1);
            }
            _states.Add(json);
            _totalChars += json.Length;
            // At least the newest state is always kept, even when it alone exceeds MaxTotalChars.
            // The limits count UTF-16 characters, not bytes.
            while (_states.Count > 1 &&
                   (_states.Count > MaxStates || _totalChars > MaxTotalChars))
            {
                _totalChars -= _states[0].Length;
                _states.RemoveAt(0);
            }
            _index = _states.Count - 1;
        }

        /// <summary>
        /// Each call returns a fresh document parsed from the stored JSON.
        /// </summary>
        public ShowroomDocument? Undo() =>
            CanUndo ? ShowroomDocument.FromJson(_states[--_index]) : null;

        public ShowroomDocument? Redo() =>
            CanRedo ? ShowroomDocument.FromJson(_states[++_index]) : null;
        /// <summary>
        /// Strips the updatedAt pair and any comma that follows it.
        /// </summary>
        private static string Normalise(string json) => UpdatedAtPattern.Replace(json, "");
    }
}
