/*
 * Checks ChineseNumber's numeral and chapter-heading helpers as plain static calls, without a
 * container or database. The numeral cases pin where a zero is inserted and when a leading one is
 * dropped, and the heading cases pin how an existing prefix, in Chinese or in digits, is replaced
 * or stripped.
 */
using NovelistAI.Core;

namespace NovelistAI.Tests.Core;

public class ChineseNumberTests
{
    /// <summary>
    /// 105 and 1005 insert a single zero for the skipped places, 12 drops the leading one but 110
    /// keeps it, and -12 renders the same as 12.
    /// </summary>
    [Theory]
    [InlineData(0, "零")]
    [InlineData(1, "一")]
    [InlineData(10, "十")]
    [InlineData(12, "十二")]
    [InlineData(20, "二十")]
    [InlineData(105, "一百零五")]
    [InlineData(110, "一百一十")]
    [InlineData(1005, "一千零五")]
    [InlineData(1010, "一千零一十")]
    [InlineData(10005, "一万零五")]
    [InlineData(12345, "一万二千三百四十五")]
    [InlineData(-12, "十二")]
    public void ToChinese_renders_numerals(int value, string expected) =>
        Assert.Equal(expected, ChineseNumber.ToChinese(value));

    [Fact]
    public void Chapter_headings_are_built_and_stripped()
    {
        Assert.Equal("第十二章", ChineseNumber.ToChapterPrefix(12));
        Assert.Equal("第十二章 重逢", ChineseNumber.FormatTitle(12, "第三章 重逢"));
        Assert.Equal("第十二章", ChineseNumber.FormatTitle(12, "第3章"));
        // Both stacked prefixes are removed, along with the colon after the second one.
        Assert.Equal("开端", ChineseNumber.StripChapterPrefix("第一章 第1章：开端"));
        Assert.Equal(string.Empty, ChineseNumber.StripChapterPrefix("  "));
    }
}
