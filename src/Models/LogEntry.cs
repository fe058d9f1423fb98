using System;
using LiteDB;

namespace BRIREREL.Models
{
    /// <summary>A single log entry.</summary>
    public class LogEntry
    {
        /// <summary>
        /// LiteDB fills in an empty ObjectId when the entry is inserted.
        /// </summary>
        [BsonId]
        public ObjectId Id { get; set; }
        /// <summary>
        /// DateTime.Now is local time, taken when the object is created, not when it is saved.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string? Level { get; set; }   // "Info", "Warning", "Error"
        public string? Message { get; set; }
        public string? Source { get; set; }  // class or context name
        public string? Details { get; set; } // stack trace or extra info
    }
}
