/*
 * Maps each settings enum of a novel project to its Chinese display label, plus preset word
 * budgets per length, all held in shared static dictionaries read by key. Reading a member that a
 * map lacks through the indexer throws KeyNotFoundException, while TryGetValue returns false.
 * GetItems copies any of these maps into a list of key and label pairs, and EnumItem pairs an
 * untyped value with its label.
 */
using NovelistAI.Core.Enums;

namespace NovelistAI.Core;

public static class EnumDisplay
{
    /// <summary>
    /// Labels are unique within this map, so a label leads back to one genre. 其他 also labels
    /// RelationshipType.Other, so a label alone doesn't identify its map.
    /// </summary>
    public static readonly Dictionary<NovelGenre, string> GenreNames = new()
    {
        { NovelGenre.Romance, "言情" }, { NovelGenre.Fantasy, "奇幻" }, { NovelGenre.SciFi, "科幻" },
        { NovelGenre.Mystery, "悬疑" }, { NovelGenre.Urban, "都市" }, { NovelGenre.Historical, "历史" },
        { NovelGenre.Wuxia, "武侠" }, { NovelGenre.Horror, "恐怖" }, { NovelGenre.LightNovel, "轻小说" },
        { NovelGenre.Isekai, "穿越" }, { NovelGenre.Other, "其他" }
    };

    /// <summary>
    /// Ranges are counted in 万 characters, and LengthDefaults picks a total inside each range; for
    /// example, Short's 20000 lies within 1-3万.
    /// </summary>
    public static readonly Dictionary<NovelLength, string> LengthNames = new()
    {
        { NovelLength.Short, "短篇（1-3万字）" }, { NovelLength.Medium, "中篇（3-10万字）" },
        { NovelLength.Long, "长篇（10-50万字）" }, { NovelLength.ExtraLong, "超长篇（50万字以上）" }
    };

    /// <summary>
    /// In every row chapterCount × wordsPerChapter equals totalWords: Long is 100 × 2500 = 250000
    /// and ExtraLong is 400 × 2500 = 1000000. Changing one field means adjusting another to keep
    /// that true.
    /// </summary>
    public static readonly Dictionary<NovelLength, (int totalWords, int chapterCount, int wordsPerChapter)> LengthDefaults = new()
    {
        { NovelLength.Short, (20000, 10, 2000) },
        { NovelLength.Medium, (60000, 30, 2000) },
        { NovelLength.Long, (250000, 100, 2500) },
        { NovelLength.ExtraLong, (1000000, 400, 2500) },
    };

    public static readonly Dictionary<CreationMode, string> ModeNames = new()
    {
        { CreationMode.Original, "原创" }, { CreationMode.Imitation, "仿写" }, { CreationMode.Continuation, "续写" }
    };

    /// <summary>
    /// 已完成 is also ChapterStatus.Completed's label, so project and chapter states share that text.
    /// </summary>
    public static readonly Dictionary<ProjectStatus, string> ProjectStatusNames = new()
    {
        { ProjectStatus.Planning, "规划中" }, { ProjectStatus.Writing, "写作中" },
        { ProjectStatus.Paused, "已暂停" }, { ProjectStatus.Completed, "已完成" },
        { ProjectStatus.Archived, "已归档" }
    };

    /// <summary>
    /// Entries are added with Add. Listing a key twice in any of these maps would throw while
    /// EnumDisplay initializes, and every map of the class would then fail to load.
    /// </summary>
    public static readonly Dictionary<ChapterStatus, string> ChapterStatusNames = new()
    {
        { ChapterStatus.Draft, "草稿" }, { ChapterStatus.Generating, "生成中" },
        { ChapterStatus.Completed, "已完成" }, { ChapterStatus.NeedsRevision, "待修改" },
        { ChapterStatus.Locked, "已锁定" }, { ChapterStatus.Writing, "写作中" }
    };

    public static readonly Dictionary<AIEngineType, string> AIEngineTypeNames = new()
    {
        { AIEngineType.Cloud, "云端" }, { AIEngineType.Local, "本地" }, { AIEngineType.Custom, "自定义" }
    };

    /// <summary>
    /// Deuteragonist and Minor both start with 次要 (次要主角 and 次要角色), so match whole labels rather
    /// than prefixes.
    /// </summary>
    public static readonly Dictionary<CharacterRole, string> CharacterRoleNames = new()
    {
        { CharacterRole.Protagonist, "主角" }, { CharacterRole.Deuteragonist, "次要主角" },
        { CharacterRole.Antagonist, "反派" }, { CharacterRole.Supporting, "配角" },
        { CharacterRole.Minor, "次要角色" }, { CharacterRole.Background, "背景角色" },
        { CharacterRole.Mentor, "导师" }
    };

    /// <summary>
    /// Chapter's label 章 is the default unit that ToChapterPrefix appends and one of the units
    /// StripChapterPrefix removes.
    /// </summary>
    public static readonly Dictionary<PlotNodeType, string> PlotNodeTypeNames = new()
    {
        { PlotNodeType.Act, "幕" }, { PlotNodeType.Chapter, "章" },
        { PlotNodeType.Scene, "场景" }, { PlotNodeType.Beat, "节拍" }
    };

    /// <summary>
    /// Mentor and Master are separate keys, with distinct labels 师徒 and 主从.
    /// </summary>
    public static readonly Dictionary<RelationshipType, string> RelationshipTypeNames = new()
    {
        { RelationshipType.Family, "亲属" }, { RelationshipType.Love, "恋人" },
        { RelationshipType.Friendship, "朋友" }, { RelationshipType.Rivalry, "竞争" },
        { RelationshipType.Mentor, "师徒" }, { RelationshipType.Master, "主从" },
        { RelationshipType.Ally, "盟友" }, { RelationshipType.Enemy, "敌人" },
        { RelationshipType.Other, "其他" }
    };

    /// <summary>
    /// NarrativeStructure.MultiThread is 多线叙事 while NarrativeTimeline.MultiThread is 多线交织, so
    /// same-named members of different enums don't share a label.
    /// </summary>
    public static readonly Dictionary<NarrativeStructure, string> StructureNames = new()
    {
        { NarrativeStructure.ThreeAct, "三幕式" }, { NarrativeStructure.HerosJourney, "英雄之旅" },
        { NarrativeStructure.QiChengZhuanHe, "起承转合" }, { NarrativeStructure.FiveAct, "五幕式" },
        { NarrativeStructure.WebNovel, "网文结构" }, { NarrativeStructure.MultiThread, "多线叙事" }
    };

    /// <summary>
    /// Only the kind of viewpoint is labelled here; whether and how it changes is kept in
    /// POVSwitchNames.
    /// </summary>
    public static readonly Dictionary<NarrativePOV, string> POVNames = new()
    {
        { NarrativePOV.FirstPerson, "第一人称" }, { NarrativePOV.SecondPerson, "第二人称" },
        { NarrativePOV.ThirdLimited, "第三人称限知" }, { NarrativePOV.ThirdOmniscient, "第三人称全知" },
        { NarrativePOV.MultiPOV, "多视角" }
    };

    /// <summary>
    /// 适中 labels the middle setting in many maps here, so that text only has meaning together with
    /// its map.
    /// </summary>
    public static readonly Dictionary<NarrativePacing, string> PacingNames = new()
    {
        { NarrativePacing.Fast, "快节奏" }, { NarrativePacing.Balanced, "适中" },
        { NarrativePacing.Slow, "慢节奏" }, { NarrativePacing.Variable, "变速" }
    };

    /// <summary>
    /// Five steps run from 纯白话 to 纯文言, with the middle step labelled 文白平衡 rather than the shared
    /// 适中.
    /// </summary>
    public static readonly Dictionary<TextRatio, string> TextRatioNames = new()
    {
        { TextRatio.PureColloquial, "纯白话" }, { TextRatio.MostlyColloquial, "偏白话" },
        { TextRatio.Balanced, "文白平衡" }, { TextRatio.MostlyClassical, "偏文言" },
        { TextRatio.PureClassical, "纯文言" }
    };

    public static readonly Dictionary<VocabularyDifficulty, string> VocabNames = new()
    {
        { VocabularyDifficulty.Accessible, "通俗" }, { VocabularyDifficulty.Moderate, "适中" },
        { VocabularyDifficulty.Advanced, "进阶" }, { VocabularyDifficulty.Erudite, "博雅" }
    };

    /// <summary>
    /// Rich is 丰富 here, as in DescriptionDepthNames and PunctuationNames, but Minimal differs: 极少
    /// here and 极简 in DescriptionDepthNames.
    /// </summary>
    public static readonly Dictionary<RhetoricDensity, string> RhetoricNames = new()
    {
        { RhetoricDensity.Minimal, "极少" }, { RhetoricDensity.Moderate, "适中" },
        { RhetoricDensity.Rich, "丰富" }, { RhetoricDensity.Ornate, "华丽" }
    };

    /// <summary>
    /// None is a listed key with its own label, as in SuspenseNames and NarratorNames, so even the
    /// off setting shows text.
    /// </summary>
    public static readonly Dictionary<POVSwitchStrategy, string> POVSwitchNames = new()
    {
        { POVSwitchStrategy.None, "不切换" }, { POVSwitchStrategy.ByChapter, "按章切换" },
        { POVSwitchStrategy.ByScene, "按场景切换" }, { POVSwitchStrategy.Free, "自由切换" }
    };

    public static readonly Dictionary<NarrativeTimeline, string> TimelineNames = new()
    {
        { NarrativeTimeline.Chronological, "顺叙" }, { NarrativeTimeline.ReverseChronological, "倒叙" },
        { NarrativeTimeline.Flashback, "插叙" }, { NarrativeTimeline.MultiThread, "多线交织" },
        { NarrativeTimeline.Nonlinear, "非线性" }
    };

    public static readonly Dictionary<InfoRevealStrategy, string> InfoRevealNames = new()
    {
        { InfoRevealStrategy.Gradual, "逐步揭示" }, { InfoRevealStrategy.AllAtOnce, "一次性揭示" },
        { InfoRevealStrategy.DelayedSuspense, "延迟悬念" }, { InfoRevealStrategy.MultipleTwists, "多重反转" }
    };

    public static readonly Dictionary<SuspenseStrategy, string> SuspenseNames = new()
    {
        { SuspenseStrategy.ChapterEnd, "章末悬念" }, { SuspenseStrategy.CrossChapter, "跨章悬念" },
        { SuspenseStrategy.Multiple, "多重悬念" }, { SuspenseStrategy.None, "无悬念" }
    };

    public static readonly Dictionary<NarratorIntervention, string> NarratorNames = new()
    {
        { NarratorIntervention.None, "不介入" }, { NarratorIntervention.Occasional, "偶尔介入" },
        { NarratorIntervention.Frequent, "频繁介入" }, { NarratorIntervention.NarratorAsCharacter, "叙述者即角色" }
    };

    public static readonly Dictionary<DescriptionDepth, string> DescriptionDepthNames = new()
    {
        { DescriptionDepth.Minimal, "极简" }, { DescriptionDepth.Moderate, "适中" },
        { DescriptionDepth.Rich, "丰富" }, { DescriptionDepth.Lavish, "详尽铺陈" }
    };

    /// <summary>
    /// 意识流 labels both PsychologicalDepth.StreamOfConsciousness and SceneTransition.Stream.
    /// </summary>
    public static readonly Dictionary<PsychologicalDepth, string> PsychDepthNames = new()
    {
        { PsychologicalDepth.Minimal, "极浅" }, { PsychologicalDepth.Moderate, "适中" },
        { PsychologicalDepth.Extensive, "深入" }, { PsychologicalDepth.StreamOfConsciousness, "意识流" }
    };

    public static readonly Dictionary<ActionDescription, string> ActionNames = new()
    {
        { ActionDescription.Brief, "简洁" }, { ActionDescription.Moderate, "适中" },
        { ActionDescription.Detailed, "详细" }, { ActionDescription.Cinematic, "电影感" }
    };

    public static readonly Dictionary<AppearanceDescription, string> AppearanceNames = new()
    {
        { AppearanceDescription.Passing, "一笔带过" }, { AppearanceDescription.FeatureFocus, "特征聚焦" },
        { AppearanceDescription.Detailed, "详细描写" }, { AppearanceDescription.Recurring, "反复提及" }
    };

    public static readonly Dictionary<SceneTransition, string> SceneTransitionNames = new()
    {
        { SceneTransition.HardCut, "硬切" }, { SceneTransition.SoftTransition, "软过渡" },
        { SceneTransition.Montage, "蒙太奇" }, { SceneTransition.Stream, "意识流" }
    };

    public static readonly Dictionary<SentenceLength, string> SentenceLengthNames = new()
    {
        { SentenceLength.Short, "短句" }, { SentenceLength.MediumShort, "中短句" },
        { SentenceLength.MediumLong, "中长句" }, { SentenceLength.Long, "长句" }
    };

    public static readonly Dictionary<SentenceRhythm, string> RhythmNames = new()
    {
        { SentenceRhythm.AllShort, "全短句" }, { SentenceRhythm.ShortDominant, "短句为主" },
        { SentenceRhythm.Mixed, "长短交错" }, { SentenceRhythm.LongDominant, "长句为主" },
        { SentenceRhythm.AllLong, "全长句" }
    };

    public static readonly Dictionary<ParagraphLength, string> ParagraphNames = new()
    {
        { ParagraphLength.VeryShort, "极短段" }, { ParagraphLength.Short, "短段" },
        { ParagraphLength.Moderate, "适中" }, { ParagraphLength.Long, "长段" },
        { ParagraphLength.Mixed, "混合" }
    };

    public static readonly Dictionary<PunctuationStyle, string> PunctuationNames = new()
    {
        { PunctuationStyle.Standard, "标准" }, { PunctuationStyle.Concise, "精简" },
        { PunctuationStyle.Rich, "丰富" }, { PunctuationStyle.Minimalist, "极简" }
    };

    public static readonly Dictionary<EmotionCurve, string> EmotionCurveNames = new()
    {
        { EmotionCurve.Ascending, "上升" }, { EmotionCurve.Descending, "下降" },
        { EmotionCurve.VShape, "V型" }, { EmotionCurve.InvertedV, "倒V型" },
        { EmotionCurve.WShape, "W型" }, { EmotionCurve.Wave, "波浪" },
        { EmotionCurve.Flat, "平稳" }, { EmotionCurve.Custom, "自定义" }
    };

    public static readonly Dictionary<EmotionIntensity, string> EmotionIntensityNames = new()
    {
        { EmotionIntensity.Restrained, "克制" }, { EmotionIntensity.Moderate, "适中" },
        { EmotionIntensity.Intense, "强烈" }, { EmotionIntensity.Extreme, "极致" }
    };

    public static readonly Dictionary<EmotionPace, string> EmotionPaceNames = new()
    {
        { EmotionPace.Gradual, "渐进" }, { EmotionPace.Sudden, "突变" },
        { EmotionPace.Stepped, "阶梯" }, { EmotionPace.Irregular, "不规则" }
    };

    /// <summary>
    /// AllAges shows 全年龄, while the other ratings keep their digits and plus sign as text; for
    /// example, Plus16 shows 16+.
    /// </summary>
    public static readonly Dictionary<AgeRating, string> AgeRatingNames = new()
    {
        { AgeRating.AllAges, "全年龄" }, { AgeRating.Plus12, "12+" },
        { AgeRating.Plus16, "16+" }, { AgeRating.Plus18, "18+" }
    };

    /// <summary>
    /// 无 labels None here and in RomanceLevelNames and HorrorNames alike.
    /// </summary>
    public static readonly Dictionary<ViolenceLevel, string> ViolenceNames = new()
    {
        { ViolenceLevel.None, "无" }, { ViolenceLevel.Mild, "轻微" },
        { ViolenceLevel.Moderate, "适中" }, { ViolenceLevel.Heavy, "较重" },
        { ViolenceLevel.Graphic, "血腥" }
    };

    public static readonly Dictionary<RomanceLevel, string> RomanceLevelNames = new()
    {
        { RomanceLevel.None, "无" }, { RomanceLevel.Subtle, "含蓄" },
        { RomanceLevel.Moderate, "适中" }, { RomanceLevel.Frequent, "频繁" },
        { RomanceLevel.Explicit, "露骨" }
    };

    public static readonly Dictionary<HorrorLevel, string> HorrorNames = new()
    {
        { HorrorLevel.None, "无" }, { HorrorLevel.Mild, "轻微" },
        { HorrorLevel.Moderate, "适中" }, { HorrorLevel.Intense, "紧张" },
        { HorrorLevel.Extreme, "极度恐怖" }
    };

    /// <summary>
    /// Returns a new list holding the same key and label pairs as the map, so adding or removing
    /// list items leaves the map unchanged. The struct constraint accepts any value-type key, not
    /// only enums.
    /// </summary>
    public static List<KeyValuePair<TEnum, string>> GetItems<TEnum>(Dictionary<TEnum, string> dict)
        where TEnum : struct
    {
        return [.. dict];
    }
}

/// <summary>
/// Pairs an untyped value with display text; nothing here links it to the maps above or checks
/// Value.
/// </summary>
public class EnumItem
{
    /// <summary>
    /// Typed as object, so an enum or other value type stored here is boxed and needs a cast to
    /// read back.
    /// </summary>
    public object Value { get; set; }
    public string Display { get; set; } = string.Empty;

    /// <summary>
    /// Leaves Value null and Display empty.
    /// </summary>
    public EnumItem() { }
    public EnumItem(object value, string display)
    {
        Value = value;
        Display = display;
    }
}
