using ObmeLor.Dxf;
using Xunit;

namespace ObmeLor.Dxf.Tests;

public class DxfLoadingTests
{
    // A half circle as a bulged polyline, an insert of a block scaled by 2, and a line on another layer.
    private const string Drawing = """
        0
        SECTION
        2
        BLOCKS
        0
        BLOCK
        2
        B
        10
        0
        20
        0
        0
        LINE
        8
        0
        10
        0
        20
        0
        11
        1
        21
        1
        0
        ENDBLK
        0
        ENDSEC
        0
        SECTION
        2
        ENTITIES
        0
        LWPOLYLINE
        8
        0
        90
        2
        10
        0
        20
        0
        42
        1
        10
        10
        20
        0
        0
        INSERT
        8
        0
        2
        B
        10
        20
        20
        10
        41
        2
        42
        2
        0
        LINE
        8
        Other
        10
        0
        20
        0
        11
        100
        21
        50
        0
        ENDSEC
        0
        EOF
        """;

    private static DxfData Load()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Drawing);
        return DxfUtils.LoadDxf(file);
    }

    private static void AssertRectangle(float x, float y, float width, float height, System.Drawing.RectangleF? actual)
    {
        Assert.NotNull(actual);
        Assert.Equal(x, actual.Value.X, 3);
        Assert.Equal(y, actual.Value.Y, 3);
        Assert.Equal(width, actual.Value.Width, 3);
        Assert.Equal(height, actual.Value.Height, 3);
    }

    [Fact]
    public void LoadDxfFitsTheDrawingWithAMargin()
    {
        var data = Load();

        Assert.Equal("Model", data.LayoutName);
        AssertRectangle(0, -5, 100, 55, DxfUtils.CalculateDxfSize(data));
        // A tenth of the smaller side is added on every edge.
        Assert.Equal(new System.Drawing.PointF(-5.5f, -10.5f), data.Origin);
        Assert.Equal(111, data.Size.Width, 3);
        Assert.Equal(66, data.Size.Height, 3);
    }

    [Fact]
    public void LayerFilterLeavesOtherLayersOutOfTheBounds()
    {
        var data = Load();

        data.SetLayers("0");

        AssertRectangle(0, -5, 22, 17, DxfUtils.CalculateDxfSize(data));
    }

    [Fact]
    public void DxfToBitmapReportsAMissingFileAsAnError()
    {
        string? reported = null;
        DxfUtils.OnProcessError += message => reported = message;

        var result = DxfUtils.DXFToBitmap(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dxf"));

        Assert.False(result.IsOK);
        Assert.NotNull(reported);
    }
}
