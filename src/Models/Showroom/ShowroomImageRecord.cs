/*
 * LiteDB record for an image, keyed by its Hash string so there is one record per hash, with file
 * name, byte size, pixel dimensions and an optional remote key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LiteDB;

namespace BRIREREL.Models.Showroom
{
    public class ShowroomImageRecord
    {
        [BsonId]
        public string Hash { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        public int WidthPx { get; set; }
        public int HeightPx { get; set; }
        public string? RemoteKey { get; set; }
    }
}
