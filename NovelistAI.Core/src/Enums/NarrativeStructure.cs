/*
 * Overall story structures.
 */
namespace NovelistAI.Core.Enums;

public enum NarrativeStructure
{
    ThreeAct,
    HerosJourney,
    QiChengZhuanHe,
    FiveAct,
    WebNovel,
    /// <summary>
    /// Same name as NarrativeTimeline.MultiThread, yet a distinct enum type.
    /// </summary>
    MultiThread
}
