/*
 * Checks that ClampTo keeps only the part of a rectangle that overlaps the page.
 */
using SeltaLor.Engine.Geometry;
using Xunit;

namespace SeltaLor.Tests;

public class IntRectTests
{
    [Fact]
    public void ClampTo_CutsThePartOutsideThePage()
    {
        // Here x spans -5 to 15 and y spans 90 to 110, so the part from 0 to 15 by 90 to 100
        // remains.
        var r = new IntRect(-5, 90, 20, 20).ClampTo(100, 100);
        Assert.Equal((0, 90, 15, 10), (r.X, r.Y, r.Width, r.Height));
        Assert.True(new IntRect(200, 200, 5, 5).ClampTo(100, 100).IsEmpty);
    }
}
