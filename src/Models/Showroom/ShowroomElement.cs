using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIREREL.Models.Showroom
{
    /// <summary>
    /// The discriminated-union base for everything on the showroom canvas.
    /// Polymorphic JSON round-tripping is provided by
    /// <see cref="ShowroomElementConverter"/>.
    ///
    /// Geometry stays in canonical plate mm.
    /// </summary>
    public abstract class ShowroomElement
    {
        /// <summary>
        /// New on each construction. Loading replaces it when the JSON has an id.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString();
        public string Name { get; set; } = "";

        // Geometry in plate mm
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Degrees, not radians.
        /// </summary>
        public double RotationDeg { get; set; }

        // Presentation
        public double Opacity { get; set; } = 1.0;
        public bool Visible { get; set; } = true;
        public bool Locked { get; set; }

        /// <summary>
        /// Mirror the element horizontally within its own bounds.
        /// Persisted so a flipped element keeps its flip across save/load.
        /// </summary>
        public bool MirrorX { get; set; }
        /// <summary>Vertical counterpart to <see cref="MirrorX"/>.</summary>
        public bool MirrorY { get; set; }

        /// <summary>
        /// Free-text tag used to mark a set of elements as one logical unit.
        /// Null when the element is not in a group.
        /// </summary>
        public string GroupId { get; set; }

        // ---- Per-element shadow ---------------------------------------
        public string ShadowColour { get; set; } // null = no shadow
        /// <summary>
        /// The offsets keep their 1.5mm defaults and are still saved when ShadowColour is null.
        /// </summary>
        public double ShadowOffsetXMm { get; set; } = 1.5;
        public double ShadowOffsetYMm { get; set; } = 1.5;
        public double ShadowBlurMm { get; set; }

        /// <summary>
        /// Forward-compat bucket for element fields added in future schema
        /// versions that this build doesn't know about.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }
    }

    /// <summary>
    /// Common surface for elements that paint a filled, (optionally) stroked
    /// outline — i.e. <see cref="RectElement"/> and
    /// <see cref="PolygonElement"/>.
    /// </summary>
    public abstract class ShapeElement : ShowroomElement
    {
        public string Fill { get; set; } = "#CBD5E1";
        /// <summary>
        /// Optional gradient, painted in place of the flat <see cref="Fill"/>
        /// when non-null. Null = solid fill.
        /// </summary>
        public ShowroomGradient FillGradient { get; set; }
        public string Stroke { get; set; } = "#000000";
        /// <summary>
        /// Millimetres, like all geometry here.
        /// </summary>
        public double StrokeWidthMm { get; set; } = 0.5;
    }

    public class RectElement : ShapeElement
    {
        public double CornerRadiusMm { get; set; }
    }

    /// <summary>
    /// Parametric polygon shape: <see cref="Kind"/> selects the variant,
    /// <see cref="Sides"/> the number of sides or points, and
    /// <see cref="InnerRatio"/> the inner radius ratio.
    /// </summary>
    public class PolygonElement : ShapeElement
    {
        /// <summary>
        /// A plain string, so values this build does not recognise still round-trip unchanged.
        /// </summary>
        public string Kind { get; set; } = "Polygon";
        public int Sides { get; set; } = 5;
        /// <summary>
        /// Ratio of the inner radius to the outer radius, with a default of 0.45.
        /// </summary>
        public double InnerRatio { get; set; } = 0.45;
    }
}
