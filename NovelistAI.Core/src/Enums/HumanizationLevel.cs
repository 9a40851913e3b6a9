/*
 * How strongly chapters imitate human imperfection; values 0-3 are stored and compared.
 */
namespace NovelistAI.Core.Enums;

public enum HumanizationLevel
{
    None = 0,
    Mild = 1,
    Moderate = 2,
    Extreme = 3
}
