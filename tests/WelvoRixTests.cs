/*
 * Checks character-by-character path cleaning and its null results, using only string inputs.
 */
using Xunit;

namespace BRISANIA.FileSecurity.Tests
{
    /// <summary>
    /// Covers the path-string cleaning, the only job that runs without Windows' access lists.
    /// </summary>
    public class WelvoRixTests
    {
        [Fact]
        public void CleanStringKeepsAllowedCharsAndReplacesTheRest()
        {
            // The input ends with ten characters that are replaced: * ? " < > % ' é ß and the tab;
            // everything before them is kept.
            string input = "C:\\Dir/a-b_c.txt (1)[2]!@#$^&+,`;=~{|}*?\"<>%'\u00e9\u00df\t";
            string expected = "C:\\Dir/a-b_c.txt (1)[2]!@#$^&+,`;=~{|}__________";

            string cleaned = WelvoRix.CleanString(input, '_');

            Assert.Equal(expected, cleaned);
            // Each rejected character maps to exactly one replacement, so the length never
            // changes.
            Assert.Equal(input.Length, cleaned.Length);
            Assert.Equal(cleaned, WelvoRix.SanitizePath(input, '_'));
        }

        [Fact]
        public void CleanStringGivesNullForNullInputOrDisallowedReplacement()
        {
            Assert.Null(WelvoRix.CleanString(null, '_'));
            Assert.Null(WelvoRix.SanitizePath(null, '_'));
            // '*' and 'é' are themselves rejected in the first test, so a replacement must be an
            // allowed character or the result is null.
            Assert.Null(WelvoRix.CleanString("abc", '*'));
            Assert.Null(WelvoRix.SanitizePath("abc", '\u00e9'));
        }
    }
}
