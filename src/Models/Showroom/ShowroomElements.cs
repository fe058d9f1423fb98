/*
 * Defines the concrete element kinds of a design and the JSON converter that reads and writes them
 * by a "type" string. ShowroomElementTypes maps each type string to a class and back; the
 * converter uses it to choose the class on read and to stamp the type on write. An element whose
 * type is missing, not a string or not in the map becomes an UnknownElement, which keeps the whole
 * raw object so it can be written back with only the shared members refreshed. Known elements are
 * written as their concrete class and then reordered so "type" comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BRIREREL.Models.Showroom
{
    public class QrElement : ShowroomElement
    {
        public string Text { get; set; } = "";
        public string DarkColour { get; set; } = "#000000";
        public string LightColour { get; set; } = "#FFFFFF";
        public string ErrorCorrection { get; set; } = "M";
        public bool QuietZone { get; set; } = true;
    }

    public class EllipseElement : ShapeElement
    {
    }

    public class PathElement : ShapeElement
    {
        public string Data { get; set; } = "";
        public double ViewWidth { get; set; } = 100;
        public double ViewHeight { get; set; } = 100;

        /// <summary>
        /// Paths start filled black with no stroke and zero stroke width.
        /// </summary>
        public PathElement()
        {
            Fill = "#000000";
            Stroke = null;
            StrokeWidthMm = 0;
        }
    }

    public class LineElement : ShapeElement
    {
        public bool FlipVertical { get; set; }
        /// <summary>
        /// A line starts with no fill.
        /// </summary>
        public LineElement() { Fill = null; }
    }

    public class TextElement : ShowroomElement
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public ShowroomGradient? FillGradient { get; set; }   // null = solid (Colour)
        public string? OutlineColour { get; set; }
        public double OutlineWidthMm { get; set; }
        public double ArcDegrees { get; set; }                // 0 = straight line
        /// <summary>
        /// True when the text needs more than a plain solid run: a gradient fill, an outline with
        /// both a positive width and a non-blank colour, or an arc.
        /// </summary>
        [JsonIgnore]
        public bool HasShapeEffects => FillGradient != null ||
            (OutlineWidthMm > 0 && !string.IsNullOrWhiteSpace(OutlineColour)) || IsArc;

        /// <summary>
        /// Angles under one degree either way count as straight, so 0.5 or -0.9 is not an arc but
        /// -1 is.
        /// </summary>
        [JsonIgnore]
        public bool IsArc => Math.Abs(ArcDegrees) >= 1.0;
        public string Text { get; set; } = "Text";
        public string FontName { get; set; } = "Arial";
        public double FontSizePt { get; set; } = 48;
        public string Alignment { get; set; } = "Left";
        public double LineSpacing { get; set; } = 1.0;
        public string Colour { get; set; } = "#000000";
    }

    public class ShowroomGradient
    {
        public string Kind { get; set; } = "Linear";
        public string Colour2 { get; set; } = "#000000";
        public double AngleDeg { get; set; } = 90;
    }

    public class ImageElement : ShowroomElement
    {
        public string ImageHash { get; set; } = "";
        public string? RemoteKey { get; set; }
        public double CropLeft { get; set; }
        public double CropTop { get; set; }
        public double CropRight { get; set; }
        public double CropBottom { get; set; }
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public double Saturation { get; set; }
        public string? TintColour { get; set; }
        public double TintAmount { get; set; }

        public string Mask { get; set; } = "None";
        public double MaskRadiusMm { get; set; }
    }

    public static class ShowroomElementTypes
    {
        /// <summary>
        /// Lookup is ordinal and case-sensitive, so "Rect" is not "rect" and reads as unknown.
        /// </summary>
        private static readonly Dictionary<string, Type> ByName = new(StringComparer.Ordinal)
        {
            ["rect"] = typeof(RectElement), ["ellipse"] = typeof(EllipseElement),
            ["polygon"] = typeof(PolygonElement), ["qr"] = typeof(QrElement),
            ["line"] = typeof(LineElement), ["text"] = typeof(TextElement),
            ["image"] = typeof(ImageElement), ["path"] = typeof(PathElement),
        };
        /// <summary>
        /// Reverse of ByName; ToDictionary would throw during type initialisation if two names
        /// mapped to the same class.
        /// </summary>
        private static readonly Dictionary<Type, string> ByType =
            ByName.ToDictionary(pair => pair.Value, pair => pair.Key);

        public static bool TryGetType(string name, out Type type) => ByName.TryGetValue(name, out type!);
        /// <summary>
        /// Throws KeyNotFoundException for a class not in the map, including UnknownElement, which
        /// Write handles before reaching this call.
        /// </summary>
        public static string NameOf(Type type) => ByType[type];
    }

    // FORWARD COMPATIBILITY: an unrecognised element KEEPS its type string and every
    // raw key.
    public sealed class UnknownElement : ShowroomElement
    {
        /// <summary>
        /// The type string as read; empty when the key was missing or not a string.
        /// </summary>
        public string TypeName { get; set; } = "";
        // Every key of the original object, captured at load and re-emitted on save.
        public JsonObject Raw { get; set; } = new();
    }

    public sealed class ShowroomElementConverter : JsonConverter<ShowroomElement>
    {
        /// <summary>
        /// Matching only the base type is what lets Read and Write serialise the concrete subclass
        /// with the same options without re-entering this converter.
        /// </summary>
        public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(ShowroomElement);

        public override ShowroomElement Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole element from the reader, which a converter must do
            // whichever branch follows.
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new JsonException("An element in a design must be a JSON object.");

            // A "type" that is absent or not a JSON string yields null and falls through to the
            // unknown path.
            var typeName = root.TryGetProperty("type", out var typeProp) && typeProp.ValueKind == JsonValueKind.String
                ? typeProp.GetString()
                : null;

            if (typeName is not null && ShowroomElementTypes.TryGetType(typeName, out var known))
            {
                var instance = (ShowroomElement?)JsonSerializer.Deserialize(root, known, options);
                if (instance is not null)
                {
                    // Removes "type" from Extra, since Write sets it from the class itself; an
                    // Extra left empty becomes null.
                    instance.Extra?.Remove("type");
                    if (instance.Extra is { Count: 0 }) instance.Extra = null;
                }
                return instance!;
            }
            // A missing type is stored as an empty string.
            return ReadUnknown(root, typeName ?? "");
        }

        public override void Write(Utf8JsonWriter writer, ShowroomElement value, JsonSerializerOptions options)
        {
            if (value is UnknownElement unknown)
            {
                // Works on a deep copy so writing never changes Raw; the shared members assigned
                // below overwrite the raw keys of the same name.
                var copy = (JsonObject)unknown.Raw.DeepClone();
                copy["type"] = unknown.TypeName;
                // Edits to the shared members take effect on re-save; everything else
                // re-emits verbatim.
                copy["id"] = unknown.Id;
                copy["name"] = unknown.Name;
                copy["x"] = unknown.X;
                copy["y"] = unknown.Y;
                copy["width"] = unknown.Width;
                copy["height"] = unknown.Height;
                copy["rotationDeg"] = unknown.RotationDeg;
                copy["opacity"] = unknown.Opacity;
                copy["visible"] = unknown.Visible;
                copy["locked"] = unknown.Locked;
                copy["mirrorX"] = unknown.MirrorX;
                copy["mirrorY"] = unknown.MirrorY;
                copy["groupId"] = unknown.GroupId;
                copy.WriteTo(writer, options);
                return;
            }

            // Serialise the concrete type with default behaviour (no converter recursion),
            // then move "type" to the front.
            var node = JsonSerializer.SerializeToNode(value, value.GetType(), options)!.AsObject();
            // "type" is added first; then each pair is removed from node before being added to
            // ordered, because a JsonNode can have only one parent.
            var ordered = new JsonObject { ["type"] = ShowroomElementTypes.NameOf(value.GetType()) };
            // ToArray takes a snapshot so node can be changed while looping over it.
            foreach (var pair in node.ToArray())
            {
                node.Remove(pair.Key);
                ordered[pair.Key] = pair.Value;
            }
            ordered.WriteTo(writer, options);
        }

        private static readonly string[] CommonMembers =
        {
            "id", "name", "x", "y", "width", "height", "rotationDeg", "opacity",
            "visible", "locked", "mirrorX", "mirrorY", "groupId",
        };

        /// <summary>
        /// Reads the shared members with defaults when a key is missing or of the wrong JSON kind:
        /// a fresh Guid for id, opacity 1, visible true, other flags false, other numbers 0.
        /// </summary>
        private static UnknownElement ReadUnknown(JsonElement root, string type)
        {
            // Each helper checks the JSON kind, so "x": "5" given as a string reads as 0.
            string GetString(string name, string fallback = "") =>
                root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : fallback;
            double GetDouble(string name, double fallback = 0) =>
                root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : fallback;
            bool GetBool(string name, bool fallback) =>
                root.TryGetProperty(name, out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False ? p.GetBoolean() : fallback;

            // Raw re-parses the full original text, so every key survives for Write, including
            // those also copied into members.
            var element = new UnknownElement
            {
                TypeName = type,
                Id = GetString("id", Guid.NewGuid().ToString()),
                Name = GetString("name"),
                X = GetDouble("x"), Y = GetDouble("y"),
                Width = GetDouble("width"), Height = GetDouble("height"),
                RotationDeg = GetDouble("rotationDeg"),
                Opacity = GetDouble("opacity", 1),
                Visible = GetBool("visible", true),
                Locked = GetBool("locked", false),
                MirrorX = GetBool("mirrorX", false),
                MirrorY = GetBool("mirrorY", false),
                GroupId = root.TryGetProperty("groupId", out var gp) && gp.ValueKind == JsonValueKind.String
                    ? gp.GetString() : null,
                Raw = JsonNode.Parse(root.GetRawText())!.AsObject(),
            };
            // A blank name is replaced, e.g. type "star" gives "Unknown (star)" and an empty type
            // gives "Unknown".
            if (string.IsNullOrEmpty(element.Name))
                element.Name = type.Length > 0 ? $"Unknown ({type})" : "Unknown";
            return element;
        }
    }
}
