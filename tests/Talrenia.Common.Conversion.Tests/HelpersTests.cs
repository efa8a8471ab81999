/*
 * Checks the string helpers: parsing text to a nullable DateTime and cutting text to its leftmost
 * or rightmost characters, with null, unparsable and shorter-than-limit input passed through.
 */
namespace Talrenia.Common.Conversion.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void ValueHelpersParseAndCut()
        {
            Assert.Equal(new DateTime(2024, 1, 31), "2024-01-31".ToDateTime());
            Assert.Equal("abc", "abcdef".TakeLeft(3));
            Assert.Equal("def", "abcdef".TakeRight(3));
        }

        [Fact]
        public void ValueHelpersPassNoDateNullAndShortTextThrough()
        {
            // Text that is not a date yields null rather than an exception.
            Assert.Null("no date".ToDateTime());
            Assert.Null(((string?)null).TakeLeft(3));
            Assert.Null(((string?)null).TakeRight(3));
            Assert.Equal("ab", "ab".TakeLeft(3));
            Assert.Equal("ab", "ab".TakeRight(3));
        }
    }
}
