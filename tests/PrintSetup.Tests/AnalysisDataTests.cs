/*
 * Checks that ClipStringToShort keeps a 500-character string at 500 characters and cuts a
 * 501-character one to 500.
 */
using PrintSetup.Help;
using Xunit;

namespace PrintSetup.Tests
{
    public class AnalysisDataTests
    {
        [Fact]
        public void ClipKeepsAtMostFiveHundredChars()
        {
            Assert.Equal(500, AnalysisData.ClipStringToShort(new string('x', 500)).Length);
            Assert.Equal(500, AnalysisData.ClipStringToShort(new string('x', 501)).Length);
        }
    }
}
