// Boomlagoon.JSON, the game's own changed copy: the error JSONObject.Parse throws on malformed text.
using System;

namespace Boomlagoon.JSON {
    /// <summary>
    /// Thrown by JSONObject.Parse when the text is not a well-formed JSON object.
    /// Position is the character index where the problem was found (-1 when unknown).
    /// </summary>
    public class ParseException : Exception {
        /// <summary>Character index in the parsed text where the error was found, or -1.</summary>
        public int Position { get; private set; }

        public ParseException(string message) : base(message) {
            Position = -1;
        }

        public ParseException(string message, int position)
            : base(string.Format("{0} (at character {1})", message, position)) {
            Position = position;
        }
    }
}
