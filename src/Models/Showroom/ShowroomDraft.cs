/*
 * Stores a design draft per owner in LiteDB, tagged with the design's Guid and carrying its JSON
 * and save time; the summary record lists drafts without the JSON.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LiteDB;

namespace BRIREREL.Models.Showroom
{
    public class ShowroomDraftRecord
    {
        [BsonId]
        public ObjectId Id { get; set; } = ObjectId.Empty;
        public string OwnerEmail { get; set; } = "";
        public string Guid { get; set; } = "";
        public string Name { get; set; } = "";
        public string Json { get; set; } = "";
        public DateTime SavedAt { get; set; }
    }

    public record ShowroomDraftSummary(string Guid, string Name, DateTime SavedAt);
}
