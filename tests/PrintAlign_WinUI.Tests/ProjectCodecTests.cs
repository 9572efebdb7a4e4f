/*
 * Checks that ProjectCodec.Read accepts the current JSON shape, produced by serializing
 * DocumentData, and an older lower-case shape with a paper array and z values. It also checks that
 * malformed projects or elements are rejected with FormatException.
 */
using System.Text.Json;
using SkiaSharp;
using Windows.Foundation;
using Windows.UI;
using Xunit;

namespace PrintAlign_WinUI.Tests;

public class ProjectCodecTests
{
    static readonly string Red = TestImages.Solid(SKColors.Red);

    [Fact]
    public void ReadsTheShapeThatSavingWrites()
    {
        // With one Add, the test expects two pages and the element on the second, so DocumentData
        // must already hold one page; Page 1 points at that second page.
        var saved = new DocumentData { PaperWidth = 148, PaperHeight = 210, Cols = 2, Rows = 3, Page = 1 };
        saved.Pages.Add([new ElementData { Data = Red, X = 5, Y = 6, W = 7, H = 8, Locked = true, Clip = new Rect(1, 2, 3, 4), Background = Color.FromArgb(255, 10, 20, 30) }]);

        var doc = ProjectCodec.Read(JsonSerializer.Serialize(saved));

        Assert.Equal((148.0, 210.0, 2, 3, 1, 2), (doc.PaperWidth, doc.PaperHeight, doc.Cols, doc.Rows, doc.Page, doc.Pages.Count));
        var item = Assert.Single(doc.Pages[1]);
        Assert.Equal((Red, 5.0, 6.0, 7.0, 8.0, true), (item.Data, item.X, item.Y, item.W, item.H, item.Locked));
        Assert.Equal(new Rect(1, 2, 3, 4), item.Clip);
        Assert.Equal(Color.FromArgb(255, 10, 20, 30), item.Background);
    }

    [Fact]
    public void ReadsTheOlderShapeInZOrder()
    {
        // The $$ raw string needs double braces for interpolation, so single braces stay literal
        // JSON. The z 2 element is listed first.
        string json = $$"""
            {"paper":[100,150,2,1],"page":7,"pages":[[
              {"data":"{{Red}}","x":1,"y":2,"w":3,"h":4,"z":2,"locked":true},
              {"data":"{{Red}}","x":10,"y":20,"w":30,"h":40,"z":1}
            ]]}
            """;

        var doc = ProjectCodec.Read(json);

        // The paper array maps in order to width, height, columns and rows.
        Assert.Equal((100.0, 150.0, 2, 1), (doc.PaperWidth, doc.PaperHeight, doc.Cols, doc.Rows));
        // A page index past the pages is clamped to the last page.
        Assert.Equal(0, doc.Page);
        // Elements come back ordered by ascending z, so the z 1 element, listed second in the
        // JSON, is first.
        Assert.Collection(doc.Pages[0],
            below => Assert.Equal((10.0, 20.0, 30.0, 40.0, false), (below.X, below.Y, below.W, below.H, below.Locked)),
            above => Assert.Equal((1.0, 2.0, 3.0, 4.0, true), (above.X, above.Y, above.W, above.H, above.Locked)));
        // Background and clip start at their defaults.
        Assert.Equal(Color.FromArgb(0, 255, 255, 255), doc.Pages[0][0].Background);
        // A zero width marks the clip as unset.
        Assert.Equal(0, doc.Pages[0][0].Clip.Width);
    }

    /// <summary>
    /// The cases are an unrelated object, a paper array with only three values, 11 columns, no
    /// pages, data that is base64 but no image, and data that is not base64.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"not a project"}""")]
    [InlineData("""{"paper":[100,150,2],"pages":[[]]}""")]
    [InlineData("""{"PaperWidth":210,"PaperHeight":297,"Cols":11,"Rows":1,"Pages":[[]]}""")]
    [InlineData("""{"PaperWidth":210,"PaperHeight":297,"Cols":1,"Rows":1,"Pages":[]}""")]
    [InlineData("""{"PaperWidth":210,"PaperHeight":297,"Cols":1,"Rows":1,"Pages":[[{"Data":"AAAA","W":1,"H":1}]]}""")]
    [InlineData("""{"PaperWidth":210,"PaperHeight":297,"Cols":1,"Rows":1,"Pages":[[{"Data":"@@@","W":1,"H":1}]]}""")]
    public void RejectsWhatIsNoValidProject(string json)
    {
        Assert.Throws<FormatException>(() => ProjectCodec.Read(json));
    }

    [Fact]
    public void RejectsAnElementWithoutSize()
    {
        // A zero width fails even though the height is positive.
        string json = $$"""{"PaperWidth":210,"PaperHeight":297,"Cols":1,"Rows":1,"Pages":[[{"Data":"{{Red}}","W":0,"H":5}]]}""";
        Assert.Throws<FormatException>(() => ProjectCodec.Read(json));
    }
}
