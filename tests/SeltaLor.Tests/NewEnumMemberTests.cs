/*
 * Checks two enum members end to end: SameAsInput keeps an image source's format in output names
 * and turns PDF pages into PNG, and BottomCenter makes a bottom-edge candidate centred on the page
 * cost nothing.
 */
using SeltaLor.Engine.Geometry;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Placement;
using SeltaLor.Engine.Processing;
using Xunit;

namespace SeltaLor.Tests;

public class NewEnumMemberTests
{
    [Theory]
    [InlineData("scan.jpg", "scan-cachet.jpg")]
    [InlineData("doc.pdf", "doc-cachet.png")]
    public void SameAsInput_PageImagesKeepTheSourceImageFormat(string source, string expected)
    {
        var format = DeliverableFormat.SameAsInput.WorkingImageFormat();
        Assert.Equal(expected, OutputNaming.ResolveFileName(OutputNaming.DefaultTemplate, source, 0, 1,
            PlacementStatus.PlacedFullSize, format));
    }

    [Fact]
    public void BottomCenter_FavoursTheCandidateCentredOnTheBottomEdge()
    {
        var scorer = new PlacementScorer();
        var ctx = new ScoringContext(1000, 1000, 0, PreferredAnchor.BottomCenter, null, 1, 0);
        // The centred box spans x 400 to 600 on a 1000-wide page, ending at the bottom edge; the
        // right box sits 400 pixels off centre and must cost more.
        long centred = scorer.ComputeCost(new IntRect(400, 900, 200, 100), ctx);
        long right = scorer.ComputeCost(new IntRect(800, 900, 200, 100), ctx);
        Assert.Equal(0, centred);
        Assert.True(centred < right);
    }
}
