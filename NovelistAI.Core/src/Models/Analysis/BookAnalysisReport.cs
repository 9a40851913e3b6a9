/*
 * The result of a book analysis: one section a dimension, tags and an overall assessment. Texts
 * start empty and lists start empty, so a section left unfilled can be told apart.
 */
namespace NovelistAI.Core.Models.Analysis;

public class BookAnalysisReport
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Empty until filled; nothing here limits how many passages it holds.
    /// </summary>
    public List<string> RepresentativePassages { get; set; } = [];
    /// <summary>
    /// Every section object is created with the report, so its fields can be read without a null
    /// check, though an unfilled section only holds defaults.
    /// </summary>
    public LanguageAnalysis Language { get; set; } = new();
    public RhythmAnalysis Rhythm { get; set; } = new();
    public EmotionAnalysis Emotion { get; set; } = new();
    public DialogueAnalysis Dialogue { get; set; } = new();
    public SentenceAnalysis Sentence { get; set; } = new();
    public NarrativeAnalysis Narrative { get; set; } = new();
    public ChapterStructureAnalysis ChapterStructure { get; set; } = new();
    public CharacterAnalysis Characters { get; set; } = new();
    public List<string> StyleTags { get; set; } = [];
    public string OverallAssessment { get; set; } = string.Empty;
    /// <summary>
    /// Set to local time when the report object is constructed, not when any analysis step
    /// finishes, unless assigned later.
    /// </summary>
    public DateTime AnalyzedAt { get; set; } = DateTime.Now;
}

public class LanguageAnalysis
{
    public string WordPreference { get; set; } = string.Empty;
    public List<string> RhetoricDevices { get; set; } = [];
    /// <summary>
    /// Numbers default to 0, so an unset value reads the same as a measured 0.
    /// </summary>
    public double TextRatio { get; set; }
    public List<string> FrequentWords { get; set; } = [];
    public int VocabularyRichness { get; set; }
}

public class RhythmAnalysis
{
    public string PacePattern { get; set; } = string.Empty;
    /// <summary>
    /// Nothing ties its length to ChapterEmotions or ChapterWordCounts; code pairing them by
    /// chapter index must check that the counts match.
    /// </summary>
    public List<double> ChapterPaceScores { get; set; } = [];
    public double AvgSceneSwitchFrequency { get; set; }
}

public class EmotionAnalysis
{
    public List<double> ChapterEmotions { get; set; } = [];
    public List<string> EmotionLabels { get; set; } = [];
    /// <summary>
    /// Free text rather than an EmotionCurve value, so it holds whatever wording was filled in.
    /// </summary>
    public string EmotionTrend { get; set; } = string.Empty;
}

public class DialogueAnalysis
{
    public double DialogueRatio { get; set; }
    public string DialogueStyle { get; set; } = string.Empty;
    public List<string> CharacterVoices { get; set; } = [];
}

public class SentenceAnalysis
{
    public double AvgSentenceLength { get; set; }
    public string LengthPattern { get; set; } = string.Empty;
    public List<string> StructurePreference { get; set; } = [];
}

public class NarrativeAnalysis
{
    /// <summary>
    /// Like the other narrative fields, plain text rather than the NarrativePOV enum.
    /// </summary>
    public string POV { get; set; } = string.Empty;
    public string Timeline { get; set; } = string.Empty;
    public string InfoReveal { get; set; } = string.Empty;
    public string SuspenseTechnique { get; set; } = string.Empty;
}

public class ChapterStructureAnalysis
{
    /// <summary>
    /// Integers, unlike the double scores in RhythmAnalysis and EmotionAnalysis.
    /// </summary>
    public List<int> ChapterWordCounts { get; set; } = [];
    public string Structure { get; set; } = string.Empty;
    public string HookStrategy { get; set; } = string.Empty;
}

public class CharacterAnalysis
{
    public string IntroductionMethod { get; set; } = string.Empty;
    public string PersonalityMethod { get; set; } = string.Empty;
    public string ArcPattern { get; set; } = string.Empty;
}
