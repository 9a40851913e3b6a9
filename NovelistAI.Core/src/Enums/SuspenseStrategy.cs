/*
 * Suspense placement strategies; the zero default is ChapterEnd, while None comes last.
 */
namespace NovelistAI.Core.Enums;

public enum SuspenseStrategy
{
    ChapterEnd,
    CrossChapter,
    Multiple,
    None
}
