/*
 * Checks DvergrCatalog's helpers without a world: which cost texts ParseCost rejects, that
 * ParseCost reads back what FormatCost writes for every catalog piece, the order of BoxCorners'
 * output, and exact prefab lookup with Find.
 */
using System.Linq;
using Xunit;

namespace DvergrPieces.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Each case must give null and an error: null, empty, only separators, a name with no
        /// amount, three fields, an empty name, a zero amount and an amount that is not a number.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData(" ;; ")]
        [InlineData("Wood")]
        [InlineData("Wood,2,3")]
        [InlineData(",2")]
        [InlineData("Wood,0")]
        [InlineData("Wood,x")]
        public void ParseCostRejectsMalformedText(string text)
        {
            Assert.Null(DvergrCatalog.ParseCost(text, out string error));
            Assert.NotNull(error);
        }

        [Fact]
        public void ParseCostReadsWhatFormatCostWrites()
        {
            // Empty entries between or after semicolons are skipped, so "Wood,2;;" still gives one
            // requirement and no error.
            Assert.Equal(new[] { new Req("Wood", 2) }, DvergrCatalog.ParseCost("Wood,2;;", out string error));
            Assert.Null(error);
            foreach (var spec in DvergrCatalog.Pieces)
                Assert.Equal(spec.Cost, DvergrCatalog.ParseCost(DvergrCatalog.FormatCost(spec.Cost), out _));
        }

        [Fact]
        public void BoxCornersComeBottomFirstThenByZThenX()
        {
            // Centre (1,0,0) and size (4,1,2) give half extents (2,0.5,1), so x runs from -1 to 3,
            // y from -0.5 to 0.5 and z from -1 to 1; the four bottom corners come first, z changes
            // slower than x.
            var corners = DvergrCatalog.BoxCorners(new Point(1f, 0f, 0f), new Point(4f, 1f, 2f));
            Assert.Equal(new[]
            {
                new Point(-1f, -0.5f, -1f), new Point(3f, -0.5f, -1f), new Point(-1f, -0.5f, 1f), new Point(3f, -0.5f, 1f),
                new Point(-1f, 0.5f, -1f), new Point(3f, 0.5f, -1f), new Point(-1f, 0.5f, 1f), new Point(3f, 0.5f, 1f),
            }, corners);
        }

        [Fact]
        public void FindIsExactAndCaseSensitive()
        {
            Assert.Same(DvergrCatalog.Pieces[0], DvergrCatalog.Find("dvergrprops_wood_pole"));
            Assert.Null(DvergrCatalog.Find("DvergrProps_Wood_Pole"));
            Assert.Null(DvergrCatalog.Find("woodwall"));
        }
    }
}
