/*
 * One chapter of a project; DisplayTitle is the title under the heading for its Order, as in
 * 第十二章 重逢.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Models;

public class Chapter
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public int Order { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Synopsis { get; set; }
    public int WordCount { get; set; }
    public ChapterStatus Status { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public Guid? PlotNodeId { get; set; }

    public string DisplayTitle => ChineseNumber.FormatTitle(Order, Title);
}
