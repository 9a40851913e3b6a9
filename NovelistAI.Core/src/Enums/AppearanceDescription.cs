/*
 * How character appearance is described.
 */
namespace NovelistAI.Core.Enums;

public enum AppearanceDescription
{
    Passing,
    FeatureFocus,
    Detailed,
    Recurring
}
