/*
 * Tests the showroom design model with no database: JSON round trips that keep element types and
 * fields the model does not know, the sanitiser that repairs bad values and reports whether it
 * changed anything, and the undo history, which skips snapshots that differ only in their stamp.
 */
using System.Text.Json.Nodes;
using BRIREREL.Models.Showroom;
using Xunit;

namespace BRIREREL.Tests;

public class ShowroomModelTests
{
    [Fact]
    public void A_design_round_trips_and_keeps_elements_and_fields_it_does_not_know()
    {
        const string json = """
            {"schemaVersion":1,"guid":"g-1","name":"Sign","widthMm":300,"heightMm":200,"futureField":{"a":1},
             "elements":[{"type":"rect","id":"r","width":50,"height":20,"fill":"#FF0000","cornerRadiusMm":2},
                         {"type":"star","id":"s","x":5,"points":7,"glow":{"colour":"#00FF00"}}],
             "guides":[{"vertical":true,"mm":12}]}
            """;
        // Reading back what ToJson wrote checks the written form, not just the first parse.
        var doc = ShowroomDocument.FromJson(ShowroomDocument.FromJson(json).ToJson());

        var rect = Assert.IsType<RectElement>(doc.Elements[0]);
        Assert.Equal(("#FF0000", 2.0), (rect.Fill, rect.CornerRadiusMm));
        // The unknown "star" type becomes an UnknownElement that still exposes the shared x field
        // and a display name built from the type.
        var star = Assert.IsType<UnknownElement>(doc.Elements[1]);
        Assert.Equal(("star", 5.0, "Unknown (star)"), (star.TypeName, star.X, star.Name));
        var saved = JsonNode.Parse(doc.ToJson())!;
        // Fields with no model property, such as points and the nested glow, are written back out.
        Assert.Equal(7, (int)saved["elements"]![1]!["points"]!);
        Assert.Equal("#00FF00", (string)saved["elements"]![1]!["glow"]!["colour"]!);
        Assert.Equal(1, (int)saved["futureField"]!["a"]!);
        Assert.Equal(12, Assert.Single(doc.Guides).Mm);
    }

    [Fact]
    public void The_sanitiser_clamps_out_of_range_values_and_replaces_non_finite_ones()
    {
        var doc = new ShowroomDocument
        {
            Name = " ", WidthMm = double.NaN, HeightMm = 0,
            Elements =
            {
                new RectElement { Width = double.PositiveInfinity, Opacity = 5, RotationDeg = 450, CornerRadiusMm = -3 },
                new PolygonElement { Sides = 40, InnerRatio = 0, Kind = "" },
                new TextElement { Text = null!, FontName = "" },
            },
            Guides = { new ShowroomGuide { Mm = 1e6 }, new ShowroomGuide { Mm = double.NaN }, new ShowroomGuide { Mm = 40 } },
        };

        Assert.True(ShowroomSanitiser.Sanitise(doc));
        // The blank name becomes "Untitled design", the NaN width falls back to 520 and the zero
        // height rises to 10.
        Assert.Equal(("Untitled design", 520.0, 10.0), (doc.Name, doc.WidthMm, doc.HeightMm));
        var rect = (RectElement)doc.Elements[0];
        // The infinite width becomes 10, opacity 5 clamps to 1, rotation 450 clamps to 360 rather
        // than wrapping to 90, and the negative radius becomes 0.
        Assert.Equal((10.0, 1.0, 360.0, 0.0), (rect.Width, rect.Opacity, rect.RotationDeg, rect.CornerRadiusMm));
        var polygon = (PolygonElement)doc.Elements[1];
        Assert.Equal((24, 0.1, "Polygon"), (polygon.Sides, polygon.InnerRatio, polygon.Kind));
        var text = (TextElement)doc.Elements[2];
        Assert.Equal(("", "Arial"), (text.Text, text.FontName));
        // The guides at 1e6 and NaN are removed rather than clamped, which leaves the one at 40.
        Assert.Equal(40, Assert.Single(doc.Guides).Mm);
        // A second pass finds nothing left to change and returns false.
        Assert.False(ShowroomSanitiser.Sanitise(doc));
    }

    [Fact]
    public void History_undoes_and_redoes_and_a_new_change_drops_the_redo()
    {
        var history = new ShowroomHistory();
        var doc = new ShowroomDocument { Name = "A", WidthMm = 100, HeightMm = 50 };
        history.Reset(doc);
        doc.Name = "B";
        history.Push(doc);
        // Only the stamp differs, so this is not a new state.
        doc.UpdatedAt = doc.UpdatedAt.AddMinutes(1);
        history.Push(doc);
        // The two states are the Reset snapshot "A" and the pushed "B".
        Assert.Equal(2, history.Count);

        Assert.Equal("A", history.Undo()!.Name);
        Assert.False(history.CanUndo);
        Assert.Null(history.Undo());
        Assert.Equal("B", history.Redo()!.Name);
        Assert.Null(history.Redo());

        history.Undo();
        doc.Name = "C";
        history.Push(doc);
        // Pushing "C" after an undo throws away the redo entry "B", so undoing from "C" goes back
        // to "A".
        Assert.False(history.CanRedo);
        Assert.Equal("A", history.Undo()!.Name);
    }
}
