using NovelistAI.Core;
using NovelistAI.Core.Enums;

namespace NovelistAI.Tests.Core;

public class ChineseNumberTests
{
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
        Assert.Equal("开端", ChineseNumber.StripChapterPrefix("第一章 第1章：开端"));
        Assert.Equal(string.Empty, ChineseNumber.StripChapterPrefix("  "));
    }
}

public class EnumDisplayTests
{
    [Fact]
    public void GetItems_copies_the_map_in_order()
    {
        var items = EnumDisplay.GetItems(EnumDisplay.ModeNames);
        Assert.Equal([CreationMode.Original, CreationMode.Imitation, CreationMode.Continuation], items.Select(i => i.Key));
        items.Clear();
        Assert.Equal(3, EnumDisplay.ModeNames.Count);
    }

    [Fact]
    public void Name_tables_cover_the_members_callers_use()
    {
        Assert.Equal(Enum.GetValues<ChapterStatus>().Length, EnumDisplay.ChapterStatusNames.Count);
        Assert.Equal(Enum.GetValues<CharacterRole>().Length, EnumDisplay.CharacterRoleNames.Count);
        Assert.Equal("次要主角", EnumDisplay.CharacterRoleNames[CharacterRole.Deuteragonist]);
        Assert.True((int)CharacterRole.Antagonist <= 2 && (int)CharacterRole.Supporting > 2);
    }

    [Fact]
    public void LengthDefaults_multiply_out_to_the_total()
    {
        foreach (var (length, defs) in EnumDisplay.LengthDefaults)
        {
            Assert.Equal(defs.totalWords, defs.chapterCount * defs.wordsPerChapter);
            Assert.True(EnumDisplay.LengthNames.ContainsKey(length));
        }
    }
}
