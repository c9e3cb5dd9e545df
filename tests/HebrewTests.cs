using Lanralin;
using Xunit;

namespace Tests
{
    public class HebrewTests
    {
        // Visual "(ב) קנב 12" reads as "12 בנק (ב)": reversed, the number keeps its order, brackets turn.
        [Fact]
        public void VisualAndLogicalOrderMirrorEachOther()
        {
            Assert.Equal("12 בנק (ב)", Hebrew.P2L("(ב) קנב 12", false));
            Assert.Equal("(ב) קנב 12", Hebrew.L2P("12 בנק (ב)", false));
            Assert.Equal("ABC 12", Hebrew.P2L("ABC 12"));
        }

        // K300Provider: Hebrew.P2L(Hebrew.HebUnicodeTo7Bit(name), true) for feed names.
        [Fact]
        public void FeedNamesInThe7BitCodeReadAsHebrew()
        {
            Assert.Equal("לאומי 35", Hebrew.P2L(Hebrew.HebUnicodeTo7Bit("35 ine`l"), true));
            Assert.Equal("לאומי 35", Hebrew.P2L(Hebrew.HebUnicodeTo7Bit("35 ימואל"), true));
        }
    }
}
