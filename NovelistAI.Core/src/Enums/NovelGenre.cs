/*
 * Novel genres; members number from zero in order, so the default is Romance.
 */
namespace NovelistAI.Core.Enums;

public enum NovelGenre
{
    Romance,
    Fantasy,
    SciFi,
    Mystery,
    Urban,
    Historical,
    Wuxia,
    Horror,
    LightNovel,
    Isekai,
    Other
}
