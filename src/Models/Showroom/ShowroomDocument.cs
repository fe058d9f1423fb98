using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIREREL.Models.Showroom
{
    /// <summary>
    /// The ShowroomDocument is the portable, user-facing artefact: plate
    /// context (size, plate template id, background) plus freeform design
    /// content.
    ///
    /// <see cref="ShowroomElementConverter"/> handles polymorphic
    /// deserialisation of the element list.
    ///
    /// Top-level <see cref="Extra"/> absorbs unknown JSON fields written by
    /// a future build, so an older client re-saving this document does not
    /// quietly delete the new fields.
    /// </summary>
    public class ShowroomDocument
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Shared by every read and write, so names are camelCase in both directions.
        /// ShowroomElement is abstract, so element lists cannot be deserialised without this
        /// converter.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new ShowroomElementConverter() }
        };

        // ---- Identity & meta ----------------------------------------
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        /// <summary>
        /// New on each construction. A loaded document replaces it when the JSON has a guid, and
        /// otherwise keeps the new value.
        /// </summary>
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
        public string Name { get; set; } = "Untitled design";

        // ---- Plate context ----------------------------------------------
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public int? PlateTemplateId { get; set; }
        public string BackgroundColour { get; set; } = "#FFFFFF";

        // ---- Content -------------------------------------------------
        public List<ShowroomElement> Elements { get; set; } = new List<ShowroomElement>();
        public List<ShowroomGuide> Guides { get; set; } = new List<ShowroomGuide>();

        // ---- Audit ---------------------------------------------------
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        // ---- Forward-compatibility bucket ----------------------------
        /// <summary>
        /// Any JSON fields written by a future schema version that this
        /// build doesn't know about. Round-tripped verbatim so older
        /// clients don't strip them out when re-saving a doc they opened.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        // ---- Serialise/deserialise helpers ---------------------------

        /// <summary>Serialise to canonical .spd JSON.</summary>
        public string ToJson()
        {
            return JsonSerializer.Serialize(this, JsonOptions);
        }

        /// <summary>
        /// Parse a .spd JSON string into a document and sanitise it.
        /// Returns null when the JSON deserialises to null.
        /// </summary>
        public static ShowroomDocument FromJson(string json)
        {
            // Malformed JSON throws and is not caught here. The literal JSON null returns null and
            // skips sanitising. SchemaVersion is not checked against CurrentSchemaVersion.
            var doc = JsonSerializer.Deserialize<ShowroomDocument>(json, JsonOptions);
            if (doc != null) ShowroomSanitiser.Sanitise(doc);
            return doc;
        }

        /// <summary>
        /// Element-only serialise, without the wrapping document metadata.
        /// </summary>
        public static string SerializeElements(IEnumerable<ShowroomElement> elements)
        {
            // ToList gives the serialiser a List<ShowroomElement>, the same shape
            // DeserializeElements reads. It also runs a lazy sequence only once.
            return JsonSerializer.Serialize(elements.ToList(), JsonOptions);
        }

        public static List<ShowroomElement> DeserializeElements(string json)
        {
            // The literal JSON null gives an empty list rather than null.
            var list = JsonSerializer.Deserialize<List<ShowroomElement>>(json, JsonOptions)
                       ?? new List<ShowroomElement>();
            // Drop null entries that slipped through.
            list.RemoveAll(e => e == null);
            foreach (var e in list) ShowroomSanitiser.Sanitise(e);
            return list;
        }
    }
}
