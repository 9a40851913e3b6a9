/*
 * Builds one Chinese instruction text for an AI writer from a StyleSettings object. It walks the
 * sub-settings in a fixed order: language, narrative, tone, description, dialogue, sentence,
 * emotion, rating, theme, audience. Each section gets a bracketed heading, then "- label：value"
 * lines, then a blank line. Enum and small integer settings pass through private switch helpers
 * that turn each value into a short phrase, and each helper has a fallback for values not listed.
 * Free-text and list settings are inserted as they stand, with lists joined by "、". Optional
 * entries are left out when their string is empty or their list has no items, and two fixed
 * guidance lines always close the text.
 */
using System.Linq;
using System.Text;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.Style;

namespace NovelistAI.Data;

/// <summary>
/// 将结构化的 StyleSettings 序列化为 AI 可理解的自然语言创作指令
/// </summary>
public static class StylePromptBuilder
{
    /// <summary>
    /// Returns the whole prompt as one string, with every line ended by AppendLine's newline. It
    /// only reads style and keeps no state between calls, so the same settings always give the same
    /// text.
    /// </summary>
    public static string Build(StyleSettings style)
    {
        var sb = new StringBuilder();
        sb.AppendLine("你是一位专业小说作家。请严格按照以下创作风格设定进行写作：");
        sb.AppendLine();

        // ──────── 语言风格 ────────
        sb.AppendLine("【语言风格】");
        sb.AppendLine($"- 文白比例：{GetTextRatio(style.Language.TextRatio)}");
        // Word preferences are written even when the list is empty, in which case string.Join
        // yields an empty string and the line ends right after the colon. The rhetoric, banned and
        // preferred word lists below are skipped instead when they have no items.
        sb.AppendLine($"- 用词偏好：{string.Join("、", style.Language.WordPreference)}");
        sb.AppendLine($"- 词汇难度：{GetVocabDifficulty(style.Language.VocabularyDifficulty)}");
        if (style.Language.RhetoricPreference.Count > 0)
            sb.AppendLine($"- 修辞偏好：{string.Join("、", style.Language.RhetoricPreference)}");
        sb.AppendLine($"- 修辞密度：{GetRhetoricDensity(style.Language.RhetoricDensity)}");
        if (!string.IsNullOrEmpty(style.Language.ImageryPreference))
            sb.AppendLine($"- 意象偏好：{style.Language.ImageryPreference}");
        if (style.Language.BannedWords.Count > 0)
            sb.AppendLine($"- 禁用词汇：{string.Join("、", style.Language.BannedWords)}");
        if (style.Language.PreferredWords.Count > 0)
            sb.AppendLine($"- 优先词汇：{string.Join("、", style.Language.PreferredWords)}");
        sb.AppendLine();

        // ──────── 叙事风格 ────────
        sb.AppendLine("【叙事风格】");
        sb.AppendLine($"- 叙事视角：{GetPOV(style.Narrative.POV)}");
        // The switch line appears only when the strategy is not None, so GetPOVSwitch's
        // fallback text is reached here only for values outside its three named cases.
        if (style.Narrative.POVSwitch != POVSwitchStrategy.None)
            sb.AppendLine($"- 视角切换：{GetPOVSwitch(style.Narrative.POVSwitch)}");
        sb.AppendLine($"- 叙事时间线：{GetTimeline(style.Narrative.Timeline)}");
        sb.AppendLine($"- 叙事节奏：{GetPacing(style.Narrative.Pacing)}");
        sb.AppendLine($"- 信息揭示策略：{GetInfoReveal(style.Narrative.InfoReveal)}");
        sb.AppendLine($"- 悬念设置：{GetSuspense(style.Narrative.Suspense)}");
        sb.AppendLine($"- 叙述者介入：{GetNarrator(style.Narrative.Narrator)}");
        sb.AppendLine();

        // ──────── 文风基调 ────────
        sb.AppendLine("【文风基调】");
        if (style.Tone.BaseTones.Count > 0)
        {
            // Pairs each tone with the ratio at the same index, and tones past the end of
            // ToneRatios are written bare. For example, tones [悲凉, 温情] with ratios [70] give
            // "悲凉(70%) + 温情". Ratios beyond the number of tones are never read.
            var tonesWithRatio = style.Tone.BaseTones.Select((t, i) =>
                style.Tone.ToneRatios.Count > i ? $"{t}({style.Tone.ToneRatios[i]}%)" : t);
            sb.AppendLine($"- 整体基调：{string.Join(" + ", tonesWithRatio)}");
        }
        if (!string.IsNullOrEmpty(style.Tone.Atmosphere))
            sb.AppendLine($"- 氛围营造：{style.Tone.Atmosphere}");
        sb.AppendLine();

        // ──────── 描写偏好 ────────
        sb.AppendLine("【描写偏好】");
        sb.AppendLine($"- 描写深度：{GetDepth(style.Description.Depth)}");
        if (style.Description.Senses.Count > 0)
            sb.AppendLine($"- 感官偏好：{string.Join("、", style.Description.Senses)}");
        // The ratio is printed as a raw number followed by a percent sign, with no range applied
        // here, so 30 becomes "30%".
        sb.AppendLine($"- 环境描写比例：{style.Description.EnvironmentRatio}%");
        sb.AppendLine($"- 心理描写：{GetPsychDepth(style.Description.PsychologicalDepth)}");
        sb.AppendLine($"- 动作描写：{GetActionDesc(style.Description.ActionDescription)}");
        sb.AppendLine($"- 外貌描写：{GetAppearanceDesc(style.Description.AppearanceDescription)}");
        sb.AppendLine($"- 场景转换：{GetSceneTransition(style.Description.SceneTransition)}");
        sb.AppendLine();

        // ──────── 对话风格 ────────
        sb.AppendLine("【对话风格】");
        sb.AppendLine($"- 对话占比：约{style.Dialogue.DialogueRatio}%");
        // Dialogue type, tag and rhythm are interpolated in whatever text form their values give.
        // Voice differentiation and subtext are integers mapped through GetDiffLevel and
        // GetSubtextLevel.
        sb.AppendLine($"- 对话风格：{style.Dialogue.DialogueType}");
        sb.AppendLine($"- 角色语言差异化：{GetDiffLevel(style.Dialogue.CharacterVoiceDifferentiation)}");
        sb.AppendLine($"- 对话标签：{style.Dialogue.DialogueTag}");
        sb.AppendLine($"- 对话节奏：{style.Dialogue.DialogueRhythm}");
        sb.AppendLine($"- 潜台词程度：{GetSubtextLevel(style.Dialogue.Subtext)}");
        sb.AppendLine();

        // ──────── 句式特征 ────────
        sb.AppendLine("【句式特征】");
        sb.AppendLine($"- 平均句长：{GetSentenceLength(style.Sentence.AvgLength)}");
        sb.AppendLine($"- 长短句搭配：{GetSentenceRhythm(style.Sentence.Rhythm)}");
        if (style.Sentence.StructurePreference.Count > 0)
            sb.AppendLine($"- 句式结构偏好：{string.Join("、", style.Sentence.StructurePreference)}");
        sb.AppendLine($"- 段落长度：{GetParagraphLength(style.Sentence.ParagraphLength)}");
        sb.AppendLine($"- 标点风格：{GetPunctuation(style.Sentence.Punctuation)}");
        sb.AppendLine();

        // ──────── 情感弧线 ────────
        sb.AppendLine("【情感弧线】");
        sb.AppendLine($"- 整体情感走向：{GetEmotionCurve(style.Emotion.Curve)}");
        sb.AppendLine($"- 情感强度：{GetEmotionIntensity(style.Emotion.Intensity)}");
        sb.AppendLine($"- 情感变化节奏：{GetEmotionPace(style.Emotion.Pace)}");
        // Peak chapters are joined in list order by "、", so a list holding 12 and 30 becomes
        // "12、30".
        if (style.Emotion.ClimaxChapters.Count > 0)
            sb.AppendLine($"- 情感爆发点章节：{string.Join("、", style.Emotion.ClimaxChapters)}");
        sb.AppendLine();

        // ──────── 内容分级 ────────
        sb.AppendLine("【内容分级】");
        sb.AppendLine($"- 年龄分级：{GetAgeRating(style.Rating.AgeRating)}");
        sb.AppendLine($"- 暴力程度：{GetViolence(style.Rating.Violence)}");
        sb.AppendLine($"- 言情程度：{GetRomance(style.Rating.Romance)}");
        sb.AppendLine($"- 恐怖程度：{GetHorror(style.Rating.Horror)}");
        if (style.Rating.BannedTopics.Count > 0)
            sb.AppendLine($"- 禁忌话题：{string.Join("、", style.Rating.BannedTopics)}");
        // Filtered words are listed only when the filter is switched on and the list has items. A
        // populated list with EnableWordFilter false adds nothing to the prompt.
        if (style.Rating.EnableWordFilter && style.Rating.FilteredWords.Count > 0)
            sb.AppendLine($"- 敏感词过滤：{string.Join("、", style.Rating.FilteredWords)}");
        sb.AppendLine();

        // ──────── 主题与母题 ────────
        if (!string.IsNullOrEmpty(style.Theme.CoreTheme) || style.Theme.Motifs.Count > 0
            || !string.IsNullOrEmpty(style.Theme.Philosophy) || !string.IsNullOrEmpty(style.Theme.Values))
        {
            sb.AppendLine("【主题与母题】");
            if (!string.IsNullOrEmpty(style.Theme.CoreTheme))
                sb.AppendLine($"- 核心主题：{style.Theme.CoreTheme}");
            if (style.Theme.Motifs.Count > 0)
                sb.AppendLine($"- 反复意象/母题：{string.Join("、", style.Theme.Motifs)}");
            if (!string.IsNullOrEmpty(style.Theme.Philosophy))
                sb.AppendLine($"- 哲学底色：{style.Theme.Philosophy}");
            if (!string.IsNullOrEmpty(style.Theme.Values))
                sb.AppendLine($"- 价值观倾向：{style.Theme.Values}");
            sb.AppendLine();
        }

        // ──────── 目标读者 ────────
        sb.AppendLine("【目标读者与篇幅】");
        sb.AppendLine($"- 目标读者：{style.Audience.Audience}");
        sb.AppendLine($"- 读者群体：{style.Audience.ReaderGroup}");
        // Min and max are printed in the order given with a hyphen between them, without being
        // compared, so 2000 and 3000 give "2000-3000字".
        sb.AppendLine($"- 每章字数：{style.Audience.MinWordsPerChapter}-{style.Audience.MaxWordsPerChapter}字");
        sb.AppendLine();

        // These closing lines always come after every section, so the model reads all the settings
        // first. It is then told to treat them as tendencies and to keep rhetoric below plot
        // density unless an ornate style is asked for.
        sb.AppendLine("请把以上风格设定作为倾向和边界，而不是逐条堆砌的清单。保持内容连贯、人物一致、情节合理。");
        sb.AppendLine("行文要有资深作者的克制感：优先写具体事件、动作、对白和人物选择；避免高频使用空泛比喻、抽象抒情、总结式金句和过密修辞。除非风格设定明确要求华丽文风，否则修辞密度应低于情节信息密度。");

        return sb.ToString();
    }

    // ──────── 枚举转自然语言 ────────

    private static string GetTextRatio(TextRatio v) => v switch
    {
        TextRatio.PureColloquial => "纯白话",
        TextRatio.MostlyColloquial => "偏白话",
        TextRatio.Balanced => "文白各半",
        TextRatio.MostlyClassical => "偏文言",
        TextRatio.PureClassical => "纯文言",
        _ => "文白各半"
    };

    /// <summary>
    /// Each helper maps one value to a phrase with a switch expression. The discard arm returns a
    /// middle or default phrase, so a value outside the named members, such as an arbitrary integer
    /// cast to the enum, still yields text instead of throwing.
    /// </summary>
    private static string GetVocabDifficulty(VocabularyDifficulty v) => v switch
    {
        VocabularyDifficulty.Accessible => "通俗易懂",
        VocabularyDifficulty.Moderate => "适中",
        VocabularyDifficulty.Advanced => "略有深度",
        VocabularyDifficulty.Erudite => "生僻考究",
        _ => "适中"
    };

    /// <summary>
    /// Minimal through Ornate map to four phrases running from 极简 to 华丽. Any other value falls back
    /// to 适中, the same text Moderate produces.
    /// </summary>
    private static string GetRhetoricDensity(RhetoricDensity v) => v switch
    {
        RhetoricDensity.Minimal => "极简（少修辞）",
        RhetoricDensity.Moderate => "适中",
        RhetoricDensity.Rich => "丰富",
        RhetoricDensity.Ornate => "华丽（高密度修辞）",
        _ => "适中"
    };

    /// <summary>
    /// MultiPOV gets its own phrase here independently of the POVSwitch setting, so a multi-view
    /// phrase and a switch line can both appear in the narrative section.
    /// </summary>
    private static string GetPOV(NarrativePOV v) => v switch
    {
        NarrativePOV.FirstPerson => "第一人称",
        NarrativePOV.SecondPerson => "第二人称",
        NarrativePOV.ThirdLimited => "第三人称限知视角",
        NarrativePOV.ThirdOmniscient => "第三人称全知视角",
        NarrativePOV.MultiPOV => "多视角切换",
        _ => "第三人称限知视角"
    };

    /// <summary>
    /// Only reached when Build has already excluded None, so in practice the 不切换 arm serves
    /// unnamed values.
    /// </summary>
    private static string GetPOVSwitch(POVSwitchStrategy v) => v switch
    {
        POVSwitchStrategy.ByChapter => "按章节切换",
        POVSwitchStrategy.ByScene => "按场景切换",
        POVSwitchStrategy.Free => "自由切换",
        _ => "不切换"
    };

    private static string GetTimeline(NarrativeTimeline v) => v switch
    {
        NarrativeTimeline.Chronological => "顺叙",
        NarrativeTimeline.ReverseChronological => "倒叙",
        NarrativeTimeline.Flashback => "插叙",
        NarrativeTimeline.MultiThread => "多线并行",
        NarrativeTimeline.Nonlinear => "非线性",
        _ => "顺叙"
    };

    private static string GetPacing(NarrativePacing v) => v switch
    {
        NarrativePacing.Fast => "紧凑快节奏",
        NarrativePacing.Balanced => "张弛有度",
        NarrativePacing.Slow => "舒缓慢节奏",
        NarrativePacing.Variable => "变奏丰富",
        _ => "张弛有度"
    };

    private static string GetInfoReveal(InfoRevealStrategy v) => v switch
    {
        InfoRevealStrategy.Gradual => "逐步揭示",
        InfoRevealStrategy.AllAtOnce => "一次性揭露",
        InfoRevealStrategy.DelayedSuspense => "悬念延迟",
        InfoRevealStrategy.MultipleTwists => "多次反转",
        _ => "逐步揭示"
    };

    /// <summary>
    /// SuspenseStrategy.None still produces a line (不设悬念), because Build writes the suspense entry
    /// unconditionally.
    /// </summary>
    private static string GetSuspense(SuspenseStrategy v) => v switch
    {
        SuspenseStrategy.ChapterEnd => "章末设疑",
        SuspenseStrategy.CrossChapter => "跨章悬念",
        SuspenseStrategy.Multiple => "多重悬念",
        SuspenseStrategy.None => "不设悬念",
        _ => "章末设疑"
    };

    private static string GetNarrator(NarratorIntervention v) => v switch
    {
        NarratorIntervention.None => "完全不介入",
        NarratorIntervention.Occasional => "偶尔点评",
        NarratorIntervention.Frequent => "频繁介入",
        NarratorIntervention.NarratorAsCharacter => "叙述者即角色",
        _ => "完全不介入"
    };

    private static string GetDepth(DescriptionDepth v) => v switch
    {
        DescriptionDepth.Minimal => "极简白描",
        DescriptionDepth.Moderate => "适度描写",
        DescriptionDepth.Rich => "丰富细腻",
        DescriptionDepth.Lavish => "极尽铺陈",
        _ => "适度描写"
    };

    /// <summary>
    /// StreamOfConsciousness is the one option that names a technique rather than an amount, and
    /// unknown values fall back to 适度.
    /// </summary>
    private static string GetPsychDepth(PsychologicalDepth v) => v switch
    {
        PsychologicalDepth.Minimal => "极少",
        PsychologicalDepth.Moderate => "适度",
        PsychologicalDepth.Extensive => "大量",
        PsychologicalDepth.StreamOfConsciousness => "意识流",
        _ => "适度"
    };

    private static string GetActionDesc(ActionDescription v) => v switch
    {
        ActionDescription.Brief => "简洁概括",
        ActionDescription.Moderate => "适度展开",
        ActionDescription.Detailed => "招式详尽",
        ActionDescription.Cinematic => "电影化分镜",
        _ => "适度展开"
    };

    private static string GetAppearanceDesc(AppearanceDescription v) => v switch
    {
        AppearanceDescription.Passing => "一笔带过",
        AppearanceDescription.FeatureFocus => "抓特征",
        AppearanceDescription.Detailed => "详细刻画",
        AppearanceDescription.Recurring => "反复提及",
        _ => "抓特征"
    };

    private static string GetSceneTransition(SceneTransition v) => v switch
    {
        SceneTransition.HardCut => "硬切",
        SceneTransition.SoftTransition => "软过渡",
        SceneTransition.Montage => "蒙太奇",
        SceneTransition.Stream => "意识流衔接",
        _ => "软过渡"
    };

    /// <summary>
    /// Takes a plain int rather than an enum. The values 0 to 3 each have a phrase, and anything
    /// else, including negatives or 4, falls back to 中, the same text as 2.
    /// </summary>
    private static string GetDiffLevel(int v) => v switch
    {
        0 => "低（角色声音相近）",
        1 => "中低",
        2 => "中",
        3 => "高（每个角色说话方式明显不同）",
        _ => "中"
    };

    /// <summary>
    /// Subtext uses a 0 to 2 scale. For example, 2 gives 高（大量潜台词）, while 5 or -1 give 中.
    /// </summary>
    private static string GetSubtextLevel(int v) => v switch
    {
        0 => "低（直白）",
        1 => "中",
        2 => "高（大量潜台词）",
        _ => "中"
    };

    /// <summary>
    /// The phrases carry character-count ranges so the model gets a concrete target. For example,
    /// MediumShort becomes 中短（15-25字）, which is also the fallback.
    /// </summary>
    private static string GetSentenceLength(SentenceLength v) => v switch
    {
        SentenceLength.Short => "短句（<15字）",
        SentenceLength.MediumShort => "中短（15-25字）",
        SentenceLength.MediumLong => "中长（25-40字）",
        SentenceLength.Long => "长句（>40字）",
        _ => "中短（15-25字）"
    };

    /// <summary>
    /// Mixed (长短交错) is both a named arm and the fallback for unlisted rhythm values.
    /// </summary>
    private static string GetSentenceRhythm(SentenceRhythm v) => v switch
    {
        SentenceRhythm.AllShort => "全短句",
        SentenceRhythm.ShortDominant => "短为主",
        SentenceRhythm.Mixed => "长短交错",
        SentenceRhythm.LongDominant => "长为主",
        SentenceRhythm.AllLong => "全长句",
        _ => "长短交错"
    };

    private static string GetParagraphLength(ParagraphLength v) => v switch
    {
        ParagraphLength.VeryShort => "极短段",
        ParagraphLength.Short => "短段",
        ParagraphLength.Moderate => "适中",
        ParagraphLength.Long => "长段",
        ParagraphLength.Mixed => "长短混搭",
        _ => "适中"
    };

    /// <summary>
    /// Rich spells out the dashes and ellipses it means so the model knows which marks to favour,
    /// and unknown values give 标准.
    /// </summary>
    private static string GetPunctuation(PunctuationStyle v) => v switch
    {
        PunctuationStyle.Standard => "标准",
        PunctuationStyle.Concise => "简洁",
        PunctuationStyle.Rich => "丰富（破折号/省略号多）",
        PunctuationStyle.Minimalist => "极简",
        _ => "标准"
    };

    /// <summary>
    /// The fallback here is the V-shaped curve rather than the first listed member, so an unknown
    /// value reads as 先抑后扬.
    /// </summary>
    private static string GetEmotionCurve(EmotionCurve v) => v switch
    {
        EmotionCurve.Ascending => "上升（越来越好）",
        EmotionCurve.Descending => "下降（越来越悲）",
        EmotionCurve.VShape => "V形（先抑后扬）",
        EmotionCurve.InvertedV => "倒V（先扬后抑）",
        EmotionCurve.WShape => "W形（多次起伏）",
        EmotionCurve.Wave => "波浪式",
        _ => "V形（先抑后扬）"
    };

    private static string GetEmotionIntensity(EmotionIntensity v) => v switch
    {
        EmotionIntensity.Restrained => "克制内敛",
        EmotionIntensity.Moderate => "适度",
        EmotionIntensity.Intense => "强烈",
        EmotionIntensity.Extreme => "极致浓烈",
        _ => "适度"
    };

    private static string GetEmotionPace(EmotionPace v) => v switch
    {
        EmotionPace.Gradual => "渐变",
        EmotionPace.Sudden => "突变",
        EmotionPace.Stepped => "阶梯式",
        EmotionPace.Irregular => "不规则",
        _ => "渐变"
    };

    /// <summary>
    /// Age ratings become short labels such as 16+, and unknown values fall back to 全年龄.
    /// </summary>
    private static string GetAgeRating(AgeRating v) => v switch
    {
        AgeRating.AllAges => "全年龄",
        AgeRating.Plus12 => "12+",
        AgeRating.Plus16 => "16+",
        AgeRating.Plus18 => "18+",
        _ => "全年龄"
    };

    /// <summary>
    /// Unknown violence values fall back to 轻微, whereas unknown romance and horror values below
    /// fall back to 无.
    /// </summary>
    private static string GetViolence(ViolenceLevel v) => v switch
    {
        ViolenceLevel.None => "无",
        ViolenceLevel.Mild => "轻微",
        ViolenceLevel.Moderate => "适度",
        ViolenceLevel.Heavy => "较重",
        ViolenceLevel.Graphic => "真实残酷",
        _ => "轻微"
    };

    private static string GetRomance(RomanceLevel v) => v switch
    {
        RomanceLevel.None => "无",
        RomanceLevel.Subtle => "暗线",
        RomanceLevel.Moderate => "适度",
        RomanceLevel.Frequent => "较多",
        RomanceLevel.Explicit => "露骨",
        _ => "无"
    };

    /// <summary>
    /// Horror levels run from 无 to 极度恐怖. Like every helper here, this one is called only from
    /// Build.
    /// </summary>
    private static string GetHorror(HorrorLevel v) => v switch
    {
        HorrorLevel.None => "无",
        HorrorLevel.Mild => "轻微",
        HorrorLevel.Moderate => "适度",
        HorrorLevel.Intense => "较强",
        HorrorLevel.Extreme => "极度恐怖",
        _ => "无"
    };
}
