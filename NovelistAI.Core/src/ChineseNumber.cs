/*
 * Converts integers to Chinese numeral text and uses it to build and clean chapter headings such
 * as 第十二章. ToChinese splits a value into 亿, 万 and unit groups of four digits, renders each group
 * with the local ConvertSection, and joins them with unit characters and any needed 零. FormatTitle
 * first runs StripChapterPrefix so an existing heading is replaced rather than doubled.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NovelistAI.Core;

public static class ChineseNumber
{
    private static readonly char[] Digits = ['零', '一', '二', '三', '四', '五', '六', '七', '八', '九'];

    public static string ToChinese(int value)
    {
        // Renders one four-digit group with 千, 百 and 十, returning empty for zero. leadingZero
        // means a 零 may be owed before the first digit. isTop marks the leading group, where 10 to
        // 19 drop the 一 before 十. For example, 105 gives 一百零五 and 1005 gives 一千零五.
        static string ConvertSection(int section, bool leadingZero, bool isTop)
        {
            if (section == 0) return string.Empty;
            var sb = new StringBuilder(8);
            int thousands = section / 1000; section %= 1000;
            int hundreds = section / 100; section %= 100;
            int tens = section / 10;
            int ones = section % 10;

            // Keeps a run of zero digits from producing more than one 零.
            bool addedZero = false;
            void AddZeroIfNeeded()
            {
                if (sb.Length > 0 && !addedZero) { sb.Append('零'); addedZero = true; }
            }

            if (thousands > 0)
            {
                sb.Append(Digits[thousands]).Append('千');
                leadingZero = false;
            }
            else if (!isTop || leadingZero)
            {
                leadingZero = true;
            }

            if (hundreds > 0)
            {
                if (leadingZero && sb.Length > 0) sb.Append('零');
                sb.Append(Digits[hundreds]).Append('百');
                leadingZero = false;
                addedZero = false;
            }
            else if (thousands > 0)
            {
                if (tens > 0 || ones > 0) leadingZero = true;
            }

            if (tens > 0)
            {
                if ((thousands > 0 && hundreds == 0) || (thousands == 0 && hundreds == 0 && leadingZero && sb.Length > 0))
                    AddZeroIfNeeded();
                if (thousands == 0 && hundreds == 0 && isTop && tens == 1) sb.Append('十');
                else sb.Append(Digits[tens]).Append('十');
                leadingZero = false; addedZero = false;
            }
            else if (thousands > 0 || hundreds > 0)
            {
                if (ones > 0 && tens == 0) AddZeroIfNeeded();
            }

            if (ones > 0) sb.Append(Digits[ones]);
            return sb.ToString();
        }

        // The sign is dropped, so -12 renders like 12.
        if (value < 0) value = -value;
        if (value == 0) return "零";
        // For example, 123456789 splits into yi 1, wan 2345 and ge 6789.
        int yi = value / 100_000_000;
        int wan = (value % 100_000_000) / 10_000;
        int ge = value % 10_000;

        var result = new StringBuilder(16);
        bool hasPrev = false;
        bool first = true;

        if (yi > 0)
        {
            result.Append(ConvertSection(yi, false, true)).Append('亿');
            hasPrev = true;
            first = false;
        }
        if (wan > 0)
        {
            if (hasPrev && wan < 1000) result.Append('零');
            result.Append(ConvertSection(wan, hasPrev && yi > 0, first)).Append('万');
            hasPrev = true;
            first = false;
        }
        else if (yi > 0 && ge > 0) { result.Append('零'); hasPrev = true; }

        if (ge > 0)
        {
            // Example 10005: wan is 1 and ge is 5, so a 零 goes here, giving 一万零五.
            if (hasPrev && (value % 10_000) < 1000 && wan > 0 && ge < 1000)
                result.Append('零');
            result.Append(ConvertSection(ge, hasPrev, first));
        }

        return result.Length > 0 ? result.ToString() : "零";
    }

    /// <summary>
    /// Order 0 gives 第零章, and the unit follows the numeral unchanged.
    /// </summary>
    public static string ToChapterPrefix(int order, string chapterUnit = "章") =>
        "第" + ToChinese(order) + chapterUnit;

    /// <summary>
    /// Example: order 12 with 第三章 重逢 gives 第十二章 重逢, and a title that is only a heading gives just
    /// 第十二章.
    /// </summary>
    public static string FormatTitle(int order, string title, string chapterUnit = "章")
    {
        string stripped = StripChapterPrefix(title, "章节回卷部" + chapterUnit);
        if (!string.IsNullOrEmpty(stripped))
            return ToChapterPrefix(order, chapterUnit) + " " + stripped;
        return ToChapterPrefix(order, chapterUnit);
    }

    public static string StripChapterPrefix(string text, string unitPattern = "章节回卷部")
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        string result = text.Trim();
        // Removes up to three stacked headings, so 第一章 第1章：开端 becomes 开端. The loop stops early
        // once a pass changes nothing.
        for (int i = 0; i < 3; i++)
        {
            string before = result;
            // unitPattern goes raw inside a character class, so each of its characters is one
            // accepted unit. The match also consumes following colons, dashes and spaces, and
            // numerals may be Chinese or decimal digits.
            string pattern = @"^\s*第\s*([一二三四五六七八九十百千万零〇两\d]+)\s*[" + unitPattern + @"]\s*[:：\-\s]*";
            result = Regex.Replace(result, pattern, string.Empty, RegexOptions.Singleline);
            if (result == before) break;
            result = result.Trim();
        }
        return result.Trim();
    }
}
