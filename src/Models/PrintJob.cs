using LiteDB;
using System;

namespace BRIREREL.Models
{
    public class PrintJob
    {
        [BsonId]
        public ObjectId Id { get; set; }
        
        public string PrinterName { get; set; }
        
        /// <summary>
        /// Local time, not UTC. The value is set when the object is constructed, and a loaded
        /// record replaces it with the stored time.
        /// </summary>
        public DateTime PrintedAt { get; set; } = DateTime.Now;
        
        // Track if job has been synced to reporting server
        public bool IsSynced { get; set; }
        
        // Timestamp when job was synced (null if not synced)
        public DateTime? SyncedAt { get; set; }
    }
}
