/*
 * A writing style, stored whole as JSON: enums as numbers, property names as keys. A project style
 * has a ProjectId, a preset has none. Every part is created empty, so a new style can be read at
 * once.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core.Models.Style;

/// <summary>
/// Every section property is built with new(), so none of the ten sections is null on a fresh
/// instance; only assigning null to one makes it so.
/// </summary>
public class StyleSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Null for a style bound to no project; ProjectId and IsPreset are set independently, and the
    /// class derives neither from the other.
    /// </summary>
    public Guid? ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsPreset { get; set; }
    /// <summary>
    /// Local time from DateTime.Now, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public LanguageStyle Language { get; set; } = new();
    public NarrativeStyle Narrative { get; set; } = new();
    public ToneStyle Tone { get; set; } = new();
    public DescriptionStyle Description { get; set; } = new();
    public DialogueStyle Dialogue { get; set; } = new();
    public SentenceStyle Sentence { get; set; } = new();
    public EmotionStyle Emotion { get; set; } = new();
    public RatingStyle Rating { get; set; } = new();
    public ThemeStyle Theme { get; set; } = new();
    public AudienceStyle Audience { get; set; } = new();
}

/// <summary>
/// On a new instance each enum property holds the enum's value 0, each list is empty and the string
/// is empty, never null.
/// </summary>
public class LanguageStyle
{
    public TextRatio TextRatio { get; set; }
    public List<string> WordPreference { get; set; } = [];
    public VocabularyDifficulty VocabularyDifficulty { get; set; }
    public List<string> RhetoricPreference { get; set; } = [];
    public RhetoricDensity RhetoricDensity { get; set; }
    public string ImageryPreference { get; set; } = string.Empty;
    /// <summary>
    /// BannedWords and PreferredWords are separate lists; nothing here keeps a word out of both.
    /// </summary>
    public List<string> BannedWords { get; set; } = [];
    public List<string> PreferredWords { get; set; } = [];
}

public class NarrativeStyle
{
    public NarrativePOV POV { get; set; }
    public POVSwitchStrategy POVSwitch { get; set; }
    public NarrativeTimeline Timeline { get; set; }
    public NarrativePacing Pacing { get; set; }
    public InfoRevealStrategy InfoReveal { get; set; }
    public SuspenseStrategy Suspense { get; set; }
    public NarratorIntervention Narrator { get; set; }
}

public class ToneStyle
{
    public List<string> BaseTones { get; set; } = [];
    /// <summary>
    /// A separate list from BaseTones; the class does not tie their lengths together or bound the
    /// numbers.
    /// </summary>
    public List<int> ToneRatios { get; set; } = [];
    public string Atmosphere { get; set; } = string.Empty;
}

public class DescriptionStyle
{
    public DescriptionDepth Depth { get; set; }
    public List<string> Senses { get; set; } = [];
    /// <summary>
    /// A plain int with no range enforced here; 0 on a new style.
    /// </summary>
    public int EnvironmentRatio { get; set; }
    public PsychologicalDepth PsychologicalDepth { get; set; }
    public ActionDescription ActionDescription { get; set; }
    public AppearanceDescription AppearanceDescription { get; set; }
    public SceneTransition SceneTransition { get; set; }
}

public class DialogueStyle
{
    /// <summary>
    /// DialogueRatio, CharacterVoiceDifferentiation and Subtext are unbounded ints that start at 0.
    /// </summary>
    public int DialogueRatio { get; set; }
    public string DialogueType { get; set; } = string.Empty;
    public int CharacterVoiceDifferentiation { get; set; }
    public string DialogueTag { get; set; } = string.Empty;
    public string DialogueRhythm { get; set; } = string.Empty;
    public int Subtext { get; set; }
}

public class SentenceStyle
{
    public SentenceLength AvgLength { get; set; }
    public SentenceRhythm Rhythm { get; set; }
    public List<string> StructurePreference { get; set; } = [];
    public ParagraphLength ParagraphLength { get; set; }
    public PunctuationStyle Punctuation { get; set; }
}

public class EmotionStyle
{
    public EmotionCurve Curve { get; set; }
    public EmotionIntensity Intensity { get; set; }
    public EmotionPace Pace { get; set; }
    /// <summary>
    /// Chapter numbers as ints; order and duplicates are kept as given.
    /// </summary>
    public List<int> ClimaxChapters { get; set; } = [];
}

public class RatingStyle
{
    public AgeRating AgeRating { get; set; }
    public ViolenceLevel Violence { get; set; }
    public RomanceLevel Romance { get; set; }
    public HorrorLevel Horror { get; set; }
    public List<string> BannedTopics { get; set; } = [];
    /// <summary>
    /// Starts false while FilteredWords starts empty; the flag and the list are set independently.
    /// </summary>
    public bool EnableWordFilter { get; set; }
    public List<string> FilteredWords { get; set; } = [];
}

public class ThemeStyle
{
    public string CoreTheme { get; set; } = string.Empty;
    public List<string> Motifs { get; set; } = [];
    public string Philosophy { get; set; } = string.Empty;
    public string Values { get; set; } = string.Empty;
}

public class AudienceStyle
{
    public string Audience { get; set; } = string.Empty;
    public string ReaderGroup { get; set; } = string.Empty;
    /// <summary>
    /// Both start at 0, and the class sets no relation between the minimum and the maximum.
    /// </summary>
    public int MinWordsPerChapter { get; set; }
    public int MaxWordsPerChapter { get; set; }
    /// <summary>
    /// 0 on a new style and not computed from the per-chapter bounds.
    /// </summary>
    public int TotalTargetWords { get; set; }
}
