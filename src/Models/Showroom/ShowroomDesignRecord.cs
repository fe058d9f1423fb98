/*
 * Stores one saved design as a LiteDB document: the design's JSON text with its owner, name and
 * millimetre size, plus flags for pending sync and deletion.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LiteDB;

namespace BRIREREL.Models.Showroom
{
    public class ShowroomDesignRecord
    {
        [BsonId]
        public ObjectId Id { get; set; } = ObjectId.Empty;
        public string Guid { get; set; } = "";
        public string OwnerEmail { get; set; } = "";
        public string Name { get; set; } = "";
        public string Json { get; set; } = "";
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// New records start out marked as needing sync.
        /// </summary>
        public bool NeedsSync { get; set; } = true;
        public bool Deleted { get; set; }
    }
}
