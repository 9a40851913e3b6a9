/*
 * Turns a novel project's settings into a saved character cast and a staged plot outline. It asks
 * routed AI models for JSON and has an editing model score each draft against a pass mark. Both
 * public entry points follow one path: route guard, prompt building, generation with a
 * no-reasoning retry, normalization, review, and one rework fed with cumulative review notes. The
 * result is then parsed and saved through the character and plot services. Drafts that never
 * arrive as final JSON are replaced by locally built JSON, and unusable reviews by rule-based
 * local scoring. Parsing tries System.Text.Json first and falls back to regex extraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.AI.Management;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.App.Services
{
    /// <summary>
    /// AI生成角色和情节 — 基于小说类型和简介生成合理大纲
    /// </summary>
    public class AIOutlineService : IAIOutlineService
    {
        /// <summary>
        /// With a value of 1 the review loops run attempts 0 and 1, so each outline is generated at
        /// most twice before the best-scoring candidate is kept.
        /// </summary>
        private const int MaxGenerationRetries = 1;
        /// <summary>
        /// Pass marks for the AI or local review; a local review passes when its score reaches the
        /// mark, and an AI review additionally needs the model's own passed flag. Characters need
        /// 72, plot needs 76.
        /// </summary>
        private const int PassCharacterScore = 72;
        private const int PassPlotScore = 76;

        /// <summary>
        /// Root provider only; each public call opens its own scope so the project, character, plot
        /// and engine services live just for that call.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// Raised with user-facing status text at every stage, including route-guard cancellations,
        /// fallback decisions, review scores and final counts.
        /// </summary>
        public event Action<string>? ProgressChanged;

        public AIOutlineService(IServiceProvider services)
        {
            _services = services;
        }

        // ==================== AI生成角色 ====================
        public async Task GenerateCharactersAsync(Guid projectId, CancellationToken ct = default)
        {
            // The scope is disposed when the method returns, so none of the services resolved from
            // it may be kept beyond this call.
            using var scope = _services.CreateScope();
            var projectSvc = scope.ServiceProvider.GetRequiredService<IProjectService>();
            var charSvc = scope.ServiceProvider.GetRequiredService<ICharacterService>();
            var aiEngine = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

            // 路由守卫：人物设计路由选了"不启用"则告知用户，不静默调用
            if (!aiEngine.IsTaskEnabled("character_design"))
            {
                ProgressChanged?.Invoke("人物设计路由已设为不启用：已取消本次人物生成。请在AI设置→任务路由里给“人物设计”选择一个模型后重试。");
                // Returning here skips every model call and writes nothing; the progress message
                // is the only signal the caller gets.
                return;
            }

            // A missing project throws instead of reporting progress, unlike the disabled-route
            // case above.
            var project = await projectSvc.GetProjectAsync(projectId)
                ?? throw new InvalidOperationException("项目不存在");

            ProgressChanged?.Invoke(project.Mode == CreationMode.Imitation
                ? "正在让AI构思仿写项目的人物设定（全新角色，不沿用参考原文人物）..."
                : "正在让AI构思人物设定...");

            // 获取已有角色信息（避免重复）
            var existing = await charSvc.GetProjectCharactersAsync(projectId);
            // Existing characters are never altered; they are passed on so the prompt lists them
            // and locally built names avoid them.
            if (existing.Count > 0)
            {
                ProgressChanged?.Invoke("已有角色数据，将在此基础上补充。");
            }

            // 确定需要生成的角色数量
            var charCount = project.Length switch
            {
                NovelLength.Short => 5, NovelLength.Medium => 8,
                NovelLength.Long => 12, NovelLength.ExtraLong => 16,
                _ => 8
            };

            // The count comes from the length switch above, e.g. Long gives 12 and any unlisted
            // length gives 8. This many new characters is requested and later enforced, whatever
            // the number already stored. The call yields a passing response, the highest-scoring
            // one, or local JSON, and throws only for non-recoverable generation errors.
            var response = await GenerateReviewedCharacterResponseAsync(aiEngine, project, charCount, existing, ct);

            ProgressChanged?.Invoke("正在解析AI返回的人物数据...");
            // The content was already normalized before review, so this second parse reproduces
            // the cast the reviewer scored.
            var (characters, relations) = ParseCharacterJson(response.Content, projectId);
            // Guarantees at least charCount characters and key roles, and keeps only relations
            // between characters of this batch, so relations pointing at previously stored
            // characters never survive.
            EnsureMinimumCharacterSet(project, characters, relations, charCount, existing);

            // 保存角色
            var nameToId = new Dictionary<string, Guid>();
            // Characters are created before any relation so the map holds the Ids the relation
            // records reference.
            foreach (var ch in characters)
            {
                await charSvc.CreateCharacterAsync(ch);
                // Keyed by the exact stored name with the default case-sensitive comparer; names
                // were already made unique ignoring case, so no entry is overwritten.
                nameToId[ch.Name] = ch.Id;
            }

            // 保存角色关系
            foreach (var rel in relations)
            {
                // A relation is saved only when both names match a created character exactly;
                // entries that passed the earlier trimmed, case-insensitive filter but differ here
                // in case or surrounding spaces are skipped without notice.
                if (nameToId.TryGetValue(rel.SourceName, out var srcId) &&
                    nameToId.TryGetValue(rel.TargetName, out var tgtId))
                {
                    var relation = new CharacterRelation
                    {
                        ProjectId = projectId,
                        SourceCharacterId = srcId,
                        TargetCharacterId = tgtId,
                        Type = rel.Type,
                        Strength = rel.Strength,
                        Description = rel.Description,
                        IsBidirectional = rel.IsBidirectional
                    };
                    await charSvc.CreateRelationAsync(relation);
                }
            }

            ProgressChanged?.Invoke($"人物生成完成！共 {characters.Count} 个角色，{relations.Count} 条关系。");
        }

        /// <summary>
        /// Repairs a parsed cast in place, mutating both lists. It drops blank names, keeps the
        /// first of names that are equal after trimming and ignoring case, and forces key roles
        /// onto fixed positions. It then pads with local characters up to targetCount and prunes or
        /// rebuilds the relations. It runs on the draft before review and again on the reviewed
        /// content before saving.
        /// </summary>
        private void EnsureMinimumCharacterSet(NovelProject project, List<Character> characters,
            List<CharRelationTemp> relations, int targetCount, List<Character> existing)
        {
            // Example: names "Ann", " ann " and a blank one become just "Ann"; the first
            // occurrence wins and keeps its untrimmed Name.
            var normalizedCharacters = characters
                .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // Clearing and refilling the caller's list, instead of reassigning the parameter,
            // makes the deduplication visible to the caller.
            characters.Clear();
            characters.AddRange(normalizedCharacters);

            // Names to avoid when padding; existing characters only block locally built names and
            // do not count toward targetCount.
            var existingNames = new HashSet<string>(
                existing.Select(c => c.Name.Trim()),
                StringComparer.OrdinalIgnoreCase);
            var usedNames = new HashSet<string>(characters.Select(c => c.Name.Trim()), StringComparer.OrdinalIgnoreCase);

            // An empty parse still yields a protagonist, so the role fixes below can index
            // position 0.
            if (characters.Count == 0)
            {
                characters.Add(CreateFallbackCharacter(project.Id, 1, CharacterRole.Protagonist, existingNames, usedNames));
            }

            // The role fixes overwrite whatever role the character at that position had.
            if (!characters.Any(c => c.Role == CharacterRole.Protagonist))
            {
                characters[0].Role = CharacterRole.Protagonist;
            }

            if (!characters.Any(c => c.Role == CharacterRole.Antagonist))
            {
                // Math.Min keeps the index valid for a one-character cast, but the count check
                // means only position 1 is ever changed, and a lone character gets no antagonist.
                var antagonistIndex = Math.Min(1, characters.Count - 1);
                if (characters.Count >= 2)
                {
                    characters[antagonistIndex].Role = CharacterRole.Antagonist;
                }
            }

            // Position 2 becomes the mentor only when three or more characters exist and none is a
            // mentor yet.
            if (!characters.Any(c => c.Role == CharacterRole.Mentor) && characters.Count >= 3)
            {
                characters[2].Role = CharacterRole.Mentor;
            }

            // Padding assigns roles by 1-based slot: slots 1 to 3 get protagonist, antagonist and
            // mentor, slots 4 to 6 supporting, later slots minor. Example: 5 parsed characters and
            // a target of 8 add slots 6, 7 and 8 as one supporting and two minor characters.
            while (characters.Count < targetCount)
            {
                var index = characters.Count + 1;
                var role = index switch
                {
                    1 => CharacterRole.Protagonist,
                    2 => CharacterRole.Antagonist,
                    3 => CharacterRole.Mentor,
                    <= 6 => CharacterRole.Supporting,
                    _ => CharacterRole.Minor
                };
                characters.Add(CreateFallbackCharacter(project.Id, index, role, existingNames, usedNames));
            }

            // Rebuilt after padding so padded characters count as valid relation endpoints.
            var validNames = new HashSet<string>(
                characters.Select(c => c.Name.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Drops relations with a blank endpoint, an endpoint outside this batch, or the same
            // character on both ends, comparing trimmed names ignoring case.
            relations.RemoveAll(r =>
                string.IsNullOrWhiteSpace(r.SourceName) ||
                string.IsNullOrWhiteSpace(r.TargetName) ||
                !validNames.Contains(r.SourceName.Trim()) ||
                !validNames.Contains(r.TargetName.Trim()) ||
                string.Equals(r.SourceName.Trim(), r.TargetName.Trim(), StringComparison.OrdinalIgnoreCase));

            // Only when nothing survives is a star around position 0 built. The link to position 1
            // is a one-way enemy tie of strength 4, and every other link is a two-way friendship
            // of strength 3. A 4-character cast thus gets 3 relations.
            if (relations.Count == 0 && characters.Count >= 2)
            {
                for (var i = 1; i < characters.Count; i++)
                {
                    relations.Add(new CharRelationTemp
                    {
                        SourceName = characters[0].Name,
                        TargetName = characters[i].Name,
                        Type = i == 1 ? RelationshipType.Enemy : RelationshipType.Friendship,
                        Strength = i == 1 ? 4 : 3,
                        Description = i == 1 ? "核心冲突对手" : "与主角存在稳定互动",
                        IsBidirectional = i != 1
                    });
                }
            }
        }

        /// <summary>
        /// Builds a complete placeholder character whose name, identity, personality, MBTI type,
        /// dialogue style and color depend on role and 1-based slot index. It records the chosen
        /// name in usedNames so later calls in the same batch pick another.
        /// </summary>
        private static Character CreateFallbackCharacter(
            Guid projectId,
            int index,
            CharacterRole role,
            HashSet<string> existingNames,
            HashSet<string> usedNames)
        {
            // Supporting slots 4, 5 and 6 fall on remainders 1, 2 and 0 of index % 3, so each gets
            // a different base name; minor slots alternate between two base names by parity.
            var baseName = role switch
            {
                CharacterRole.Protagonist => "沈临潮",
                CharacterRole.Antagonist => "陆沉珂",
                CharacterRole.Mentor => "许照晚",
                CharacterRole.Supporting => index % 3 == 0 ? "闻泊舟" : index % 3 == 1 ? "乔令仪" : "秦照野",
                CharacterRole.Minor => index % 2 == 0 ? "罗槐序" : "孟听澜",
                _ => "林照水"
            };

            // Slots up to 6 use the plain base name and later slots append their index. On a clash
            // with an existing or already used name, the suffix counts up from index + 1. For
            // example, slot 2 with a taken base name gets suffix 3, then 4 if that is taken too.
            var name = index <= 6 ? baseName : $"{baseName}{index}";
            var suffix = index;
            while (existingNames.Contains(name) || usedNames.Contains(name))
            {
                suffix++;
                name = $"{baseName}{suffix}";
            }

            usedNames.Add(name);
            // Gender alternates by slot parity, with odd slots male, and age grows by 2 per slot,
            // e.g. slot 1 is 20 and slot 16 is 50.
            return new Character
            {
                ProjectId = projectId,
                Name = name,
                Role = role,
                Gender = index % 2 == 0 ? "女" : "男",
                Age = 18 + index * 2,
                Identity = role switch
                {
                    CharacterRole.Protagonist => "旧档案修复师，因一份被篡改的海防账册卷入主线",
                    CharacterRole.Antagonist => "港务资本代理人，掌握旧码头拆迁与走私旧案的关键材料",
                    CharacterRole.Mentor => "地方志馆临聘研究员，熟悉民间航路和失踪人口档案",
                    CharacterRole.Supporting => index % 2 == 0 ? "旧船厂账房后人，手里留有一套残缺票据" : "社区诊所医生，替多年前的伤者隐瞒过身份",
                    _ => "与旧港旧案有关的边缘见证人"
                },
                Appearance = "外形具有辨识度。",
                Personality = role switch
                {
                    CharacterRole.Protagonist => "主动、坚韧、带有明显成长空间。",
                    CharacterRole.Antagonist => "强势、克制、目标明确。",
                    CharacterRole.Mentor => "可靠、敏锐、善于补位。",
                    CharacterRole.Supporting => "性格鲜明，能推动局部情节。",
                    _ => "具备基础辨识度和独立立场。"
                },
                PersonalityTags = new List<string> { "鲜明", "独立", "可推动剧情" },
                MbtiType = role switch
                {
                    CharacterRole.Protagonist => "ENFP",
                    CharacterRole.Antagonist => "ENTJ",
                    CharacterRole.Mentor => "ISTJ",
                    _ => "ISFP"
                },
                Background = "与主线存在明确关联。",
                Motivation = role switch
                {
                    CharacterRole.Protagonist => "解决核心矛盾并改变自身命运。",
                    CharacterRole.Antagonist => "实现自身目标并阻碍主角。",
                    CharacterRole.Mentor => "协助主线并完成个人诉求。",
                    _ => "围绕主线发展自身利益与选择。"
                },
                Goal = "在故事中推进当前阶段的关键事件。",
                Abilities = "拥有能够参与剧情推进的技能。",
                Arc = "会随着剧情推进发生阶段性变化。",
                DialogueStyle = role switch
                {
                    CharacterRole.Protagonist => "说话克制，常先问细节再下判断，避免直接表态。",
                    CharacterRole.Antagonist => "语气平稳，喜欢把威胁包进交易条件里。",
                    CharacterRole.Mentor => "句子短而准，常用档案编号、年份和地名压住情绪。",
                    _ => "说话带具体职业习惯，习惯先讲亲历细节再给结论。"
                },
                Catchphrase = string.Empty,
                Color = role switch
                {
                    CharacterRole.Protagonist => "#6366F1",
                    CharacterRole.Antagonist => "#EF4444",
                    CharacterRole.Mentor => "#10B981",
                    CharacterRole.Supporting => "#F59E0B",
                    _ => "#8B5CF6"
                }
            };
        }

        // ==================== AI生成情节 ====================
        public async Task GeneratePlotAsync(Guid projectId, CancellationToken ct = default)
        {
            // Same scoped-service pattern as character generation; the character service is only
            // read here, for the prompt's name list and for mapping node references to Ids.
            using var scope = _services.CreateScope();
            var projectSvc = scope.ServiceProvider.GetRequiredService<IProjectService>();
            var plotSvc = scope.ServiceProvider.GetRequiredService<IPlotService>();
            var charSvc = scope.ServiceProvider.GetRequiredService<ICharacterService>();
            var aiEngine = scope.ServiceProvider.GetRequiredService<AIEngineManager>();

            // 路由守卫：情节架构路由选了"不启用"则告知用户，不静默调用
            if (!aiEngine.IsTaskEnabled("plot_structure"))
            {
                ProgressChanged?.Invoke("情节架构路由已设为不启用：已取消本次情节生成。请在AI设置→任务路由里给“情节架构”选择一个模型后重试。");
                // As with characters, a disabled route returns before any model call or write.
                return;
            }

            var project = await projectSvc.GetProjectAsync(projectId)
                ?? throw new InvalidOperationException("项目不存在");

            ProgressChanged?.Invoke(project.Mode == CreationMode.Imitation
                ? "正在让AI构思仿写项目的情节架构（全新剧情，不续写参考原文）..."
                : "正在让AI构思情节架构...");

            // Characters are read, not generated. With none stored, a placeholder sentence stands
            // in for the list, and the local outline recognizes it by its leading full-width
            // parenthesis and names no one.
            var characters = await charSvc.GetProjectCharactersAsync(projectId);
            var charList = characters.Count > 0
                ? string.Join("、", characters.Select(c => c.Name))
                : "（未创建角色，请先生成人物）";

            // Returns passing, best-scoring or locally built plot JSON; non-recoverable generation
            // errors propagate and nothing is saved.
            var response = await GenerateReviewedPlotResponseAsync(aiEngine, project, charList, ct);
            ProgressChanged?.Invoke("正在解析AI返回的情节数据...");
            // The three lists are parallel by index: charNameRefs[i] holds the raw names for
            // nodes[i], or null when the node had none or the regex parser was used.
            var (nodes, foreshadowings, charNameRefs) = ParsePlotJson(response.Content, projectId);
            // Two stored characters may share the same exact name; the first one listed takes it.
            var nameToId = characters.DistinctBy(c => c.Name).ToDictionary(c => c.Name, c => c.Id);

            // 设置涉及角色
            for (var i = 0; i < nodes.Count && i < charNameRefs.Count; i++)
            {
                // Names are matched exactly; blank names and names without a stored character are
                // dropped, so a node can end up with an empty list.
                var names = charNameRefs[i];
                if (names != null)
                    nodes[i].InvolvedCharacters = names
                        .Where(n => !string.IsNullOrWhiteSpace(n) && nameToId.ContainsKey(n))
                        .Select(n => nameToId[n])
                        .ToList();
            }

            // 保存情节节点
            foreach (var node in nodes)
                await plotSvc.CreatePlotNodeAsync(node);

            // 保存伏笔
            foreach (var f in foreshadowings)
                await plotSvc.CreateForeshadowingAsync(f);

            ProgressChanged?.Invoke($"情节生成完成！共 {nodes.Count} 个情节节点，{foreshadowings.Count} 个伏笔。");
        }

        /// <summary>
        /// Generate, review and rework loop. Each attempt normalizes the draft, scores it and
        /// returns at once on a pass; otherwise the review notes accumulate for the next prompt.
        /// After the last attempt the highest-scoring candidate is returned. A no-final-JSON
        /// failure on an early attempt only adds a note and skips review; on the last attempt it
        /// switches to local JSON, which is still reviewed.
        /// </summary>
        private async Task<ChatResponse> GenerateReviewedCharacterResponseAsync(
            AIEngineManager aiEngine,
            NovelProject project,
            int charCount,
            List<Character> existing,
            CancellationToken ct)
        {
            var reviewInstructions = string.Empty;
            ChatResponse? bestResponse = null;
            OutlineQualityReview? bestReview = null;
            var reviewHistory = new List<string>();

            // With MaxGenerationRetries = 1 there are two attempts; attempt 0 sends the plain
            // prompt and attempt 1 adds the cumulative review notes.
            for (var attempt = 0; attempt <= MaxGenerationRetries; attempt++)
            {
                var isRetry = attempt > 0;
                if (isRetry)
                {
                    ProgressChanged?.Invoke($"人物设定第 {attempt}/{MaxGenerationRetries} 次重做中...");
                }

                ChatResponse response;
                try
                {
                    response = await GenerateCharacterResponseAsync(
                        aiEngine,
                        project,
                        charCount,
                        existing,
                        reviewInstructions,
                        retryWithReview: isRetry,
                        retryWithoutReasoning: false,
                        ct);
                }
                catch (InvalidOperationException ex) when (IsRecoverableGenerationFailure(ex.Message) && attempt < MaxGenerationRetries)
                {
                    // First of two ordered filters: before the last attempt a recoverable failure
                    // records its error text as an extra note and moves on without a review, so
                    // this attempt stores no candidate.
                    ProgressChanged?.Invoke($"人物设定本轮未得到最终JSON，将带着已有审查意见继续重试：{CompactText(ex.Message, 120)}");
                    reviewInstructions = BuildCumulativeReviewInstructions(reviewHistory, ex.Message);
                    continue;
                }
                catch (InvalidOperationException ex) when (IsRecoverableGenerationFailure(ex.Message))
                {
                    // On the last attempt the same failure becomes a successful response carrying
                    // local JSON, with the original error kept in Error.
                    // InvalidOperationExceptions that are not recoverable match neither filter and
                    // leave the method.
                    ProgressChanged?.Invoke("人物设定模型连续没有给出最终JSON，正在生成本地保底人物图谱，避免后续自由发挥...");
                    response = new ChatResponse
                    {
                        Success = true,
                        Content = BuildFallbackCharacterJson(project, charCount, existing, reviewInstructions),
                        Error = ex.Message
                    };
                }

                // Parsing, repairing and re-serializing before review means the reviewer scores
                // the cast that will actually be saved; if that throws, the raw text is reviewed
                // instead.
                response.Content = NormalizeCharacterResponseForReview(project, response.Content, charCount, existing);

                var review = await ReviewOutlineQualityAsync(
                    aiEngine,
                    project,
                    "人物设定",
                    response.Content,
                    PassCharacterScore,
                    BuildCharacterReviewCriteria(project),
                    ct);

                ProgressChanged?.Invoke(
                    $"人物设定{(isRetry ? "复审" : "审查")}：{review.Score}分，{(review.Passed ? "通过" : "未通过")}。{review.Summary}");

                // Strictly greater, so on equal scores the earlier candidate stays.
                if (bestReview == null || review.Score > bestReview.Score)
                {
                    bestReview = review;
                    bestResponse = response;
                }

                if (review.Passed)
                {
                    return response;
                }

                // The failed review's note joins the history, and the next prompt's notes are
                // rebuilt from at most the last three entries.
                reviewHistory.Add(review.RevisionInstructions);
                reviewInstructions = BuildCumulativeReviewInstructions(reviewHistory);

                // On the final attempt a failing draft does not stop the run; the highest-scoring
                // candidate so far is returned and its score reported.
                if (attempt == MaxGenerationRetries)
                {
                    if (bestResponse != null && bestReview != null)
                    {
                        ProgressChanged?.Invoke(
                            $"人物设定未达到理想分数，已采用最高分候选（{bestReview.Score}分）继续，避免中断自动写作：{bestReview.Summary}");
                        return bestResponse;
                    }

                    throw new InvalidOperationException(
                        $"人物设定连续 {MaxGenerationRetries} 次重做后仍未得到可用结果：{review.Summary}");
                }

                ProgressChanged?.Invoke("人物设定评分偏低，正在根据审查意见重做...");
            }

            throw new InvalidOperationException("人物设定质量审查流程异常结束。");
        }

        /// <summary>
        /// Single generation call that turns a recoverable no-final-JSON failure into a successful
        /// response holding local character JSON, keeping the error text; other failures propagate.
        /// </summary>
        private async Task<ChatResponse> GenerateCharacterResponseWithFallbackAsync(
            AIEngineManager aiEngine,
            NovelProject project,
            int charCount,
            List<Character> existing,
            string reviewInstructions,
            bool retryWithReview,
            CancellationToken ct)
        {
            try
            {
                return await GenerateCharacterResponseAsync(
                    aiEngine,
                    project,
                    charCount,
                    existing,
                    reviewInstructions,
                    retryWithReview,
                    retryWithoutReasoning: false,
                    ct);
            }
            catch (InvalidOperationException ex) when (IsRecoverableGenerationFailure(ex.Message))
            {
                ProgressChanged?.Invoke("人物设定模型连续没有给出最终JSON，正在生成本地保底人物图谱，避免后续自由发挥...");
                return new ChatResponse
                {
                    Success = true,
                    Content = BuildFallbackCharacterJson(project, charCount, existing, reviewInstructions),
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// One generation with at most one extra call: when the first reply fails with a
        /// reasoning-only error, the request is rebuilt with low temperature and strict JSON
        /// instructions. If both fail, the combined error still contains the first error's marker
        /// text, so callers still treat it as recoverable. Any remaining failure throws an
        /// InvalidOperationException whose message the loops inspect.
        /// </summary>
        private async Task<ChatResponse> GenerateCharacterResponseAsync(
            AIEngineManager aiEngine,
            NovelProject project,
            int charCount,
            List<Character> existing,
            string reviewInstructions,
            bool retryWithReview,
            bool retryWithoutReasoning,
            CancellationToken ct)
        {
            var request = BuildCharacterRequest(project, charCount, existing, reviewInstructions, retryWithReview, retryWithoutReasoning);
            var response = await aiEngine.ChatAsync("character_design", request, ct);

            if (!response.Success && IsReasoningOnlyFailure(response.Error))
            {
                ProgressChanged?.Invoke($"人物设定模型未返回最终JSON：{response.Error} 正在关闭思考并重试JSON输出...");
                var retryRequest = BuildCharacterRequest(project, charCount, existing, reviewInstructions, retryWithReview, retryWithoutReasoning: true);
                var retry = await aiEngine.ChatAsync("character_design", retryRequest, ct);
                if (retry.Success)
                {
                    response = retry;
                    ProgressChanged?.Invoke("人物设定重试成功，已收到最终JSON。");
                }
                else
                {
                    // The first response object is kept and its Error rewritten to hold both
                    // messages.
                    response.Error = $"首次失败：{response.Error}；关闭思考重试失败：{retry.Error}";
                }
            }

            if (!response.Success)
            {
                // The prefix is prepended, so the marker substrings tested by
                // IsRecoverableGenerationFailure stay in the message.
                throw new InvalidOperationException("AI生成人物失败：" + response.Error);
            }

            return response;
        }

        /// <summary>
        /// Assembles the chat request. Temperature falls with strictness: 0.8 for a first draft,
        /// 0.65 for a review-guided redo and 0.2 for the no-reasoning retry. That retry also gets
        /// 7000 instead of 6500 max tokens, plus extra system and user lines asking for a bare JSON
        /// object.
        /// </summary>
        private ChatRequest BuildCharacterRequest(
            NovelProject project,
            int charCount,
            List<Character> existing,
            string reviewInstructions,
            bool retryWithReview,
            bool retryWithoutReasoning)
        {
            var userPrompt = BuildCharacterUserPrompt(project, charCount, existing);
            // Review notes are appended only on a rework attempt that has notes, cut to 600
            // characters by CompactText.
            if (retryWithReview && !string.IsNullOrWhiteSpace(reviewInstructions))
            {
                userPrompt += $"\n\n【上次人物设定审查意见】\n{CompactText(reviewInstructions, 600)}\n请按这些问题重做完整人物JSON，不要只修补局部。";
            }

            if (retryWithoutReasoning)
            {
                userPrompt += "\n\n请立刻输出最终JSON。第一个字符必须是 {，最后一个字符必须是 }。不要输出任何推理、说明、Markdown或自然语言。";
            }

            return new ChatRequest
            {
                SystemPrompt = retryWithoutReasoning
                    ? BuildCharacterSystemPrompt(project, charCount) + "\n\n重要：关闭思考，不要输出 reasoning_content、分析过程、解释或草稿。只输出最终JSON对象。"
                    : BuildCharacterSystemPrompt(project, charCount),
                UserPrompt = userPrompt,
                Config = new AIModelConfig
                {
                    Temperature = retryWithoutReasoning ? 0.2 : (retryWithReview ? 0.65 : 0.8),
                    MaxTokens = retryWithoutReasoning ? 7000 : 6500
                }
            };
        }

        /// <summary>
        /// Round-trips a draft through the lenient parser, EnsureMinimumCharacterSet and
        /// SerializeCharacterJson. This way the reviewer never sees blank or duplicate names,
        /// missing key roles or dangling relations. Any exception leaves the content unchanged.
        /// </summary>
        private string NormalizeCharacterResponseForReview(
            NovelProject project,
            string content,
            int charCount,
            List<Character> existing)
        {
            try
            {
                var (characters, relations) = ParseCharacterJson(content, project.Id);
                EnsureMinimumCharacterSet(project, characters, relations, charCount, existing);
                return SerializeCharacterJson(characters, relations);
            }
            catch
            {
                return content;
            }
        }

        /// <summary>
        /// Writes camelCase keys and enum names via ToString, matching what
        /// ParseCharacterJsonStrict reads, so the output parses back without the regex path.
        /// </summary>
        private static string SerializeCharacterJson(List<Character> characters, List<CharRelationTemp> relations)
        {
            var characterItems = characters.Select(c => new
            {
                name = c.Name,
                role = c.Role.ToString(),
                gender = c.Gender,
                age = c.Age,
                identity = c.Identity,
                appearance = c.Appearance,
                personality = c.Personality,
                personalityTags = c.PersonalityTags,
                mbtiType = c.MbtiType,
                background = c.Background,
                motivation = c.Motivation,
                goal = c.Goal,
                abilities = c.Abilities,
                arc = c.Arc,
                dialogueStyle = c.DialogueStyle,
                catchphrase = c.Catchphrase,
                color = c.Color
            });

            var relationItems = relations.Select(r => new
            {
                sourceName = r.SourceName,
                targetName = r.TargetName,
                type = r.Type.ToString(),
                strength = r.Strength,
                description = r.Description,
                isBidirectional = r.IsBidirectional
            });

            return JsonSerializer.Serialize(new { characters = characterItems, relations = relationItems });
        }

        /// <summary>
        /// Plot counterpart of the character loop, with the same attempt count, best-candidate rule
        /// and error handling. It differs in the pass mark of 76, the plot route and prompts, and
        /// normalization that may replace a short draft with the local staged outline.
        /// </summary>
        private async Task<ChatResponse> GenerateReviewedPlotResponseAsync(
            AIEngineManager aiEngine,
            NovelProject project,
            string charList,
            CancellationToken ct)
        {
            var reviewInstructions = string.Empty;
            ChatResponse? bestResponse = null;
            OutlineQualityReview? bestReview = null;
            var reviewHistory = new List<string>();

            for (var attempt = 0; attempt <= MaxGenerationRetries; attempt++)
            {
                var isRetry = attempt > 0;
                if (isRetry)
                {
                    ProgressChanged?.Invoke($"情节架构第 {attempt}/{MaxGenerationRetries} 次重做中...");
                }

                ChatResponse response;
                try
                {
                    response = await GeneratePlotResponseAsync(aiEngine, project, charList, reviewInstructions, retryWithReview: isRetry, ct);
                }
                catch (InvalidOperationException ex) when (IsRecoverablePlotGenerationFailure(ex.Message) && attempt < MaxGenerationRetries)
                {
                    ProgressChanged?.Invoke($"情节架构本轮未得到最终JSON，将带着已有审查意见继续重试：{CompactText(ex.Message, 120)}");
                    reviewInstructions = BuildCumulativeReviewInstructions(reviewHistory, ex.Message);
                    continue;
                }
                catch (InvalidOperationException ex) when (IsRecoverablePlotGenerationFailure(ex.Message))
                {
                    ProgressChanged?.Invoke("情节架构模型连续没有给出最终JSON，正在生成本地保底大纲，避免无大纲自由写作...");
                    response = new ChatResponse
                    {
                        Success = true,
                        Content = BuildFallbackPlotJson(project, charList, reviewInstructions),
                        Error = ex.Message
                    };
                }

                // A draft that parses but has too few nodes, chapters or foreshadowings is swapped
                // for local JSON here, so the review may score locally built text even when the
                // model succeeded.
                response.Content = NormalizePlotResponseForReview(project, charList, response.Content, reviewInstructions);

                var review = await ReviewOutlineQualityAsync(
                    aiEngine,
                    project,
                    "情节架构",
                    response.Content,
                    PassPlotScore,
                    BuildPlotReviewCriteria(project),
                    ct);

                ProgressChanged?.Invoke(
                    $"情节架构{(isRetry ? "复审" : "审查")}：{review.Score}分，{(review.Passed ? "通过" : "未通过")}。{review.Summary}");

                if (bestReview == null || review.Score > bestReview.Score)
                {
                    bestReview = review;
                    bestResponse = response;
                }

                if (review.Passed)
                {
                    return response;
                }

                reviewHistory.Add(review.RevisionInstructions);
                reviewInstructions = BuildCumulativeReviewInstructions(reviewHistory);

                if (attempt == MaxGenerationRetries)
                {
                    if (bestResponse != null && bestReview != null)
                    {
                        ProgressChanged?.Invoke(
                            $"情节架构未达到理想分数，已采用最高分候选（{bestReview.Score}分）继续，避免中断自动写作：{bestReview.Summary}");
                        return bestResponse;
                    }

                    throw new InvalidOperationException(
                        $"情节架构连续 {MaxGenerationRetries} 次重做后仍未得到可用结果：{review.Summary}");
                }

                ProgressChanged?.Invoke("情节架构评分偏低，正在根据审查意见重做...");
            }

            throw new InvalidOperationException("情节架构质量审查流程异常结束。");
        }

        /// <summary>
        /// Single plot call that maps a recoverable failure to local outline JSON, keeping the
        /// error text; other failures propagate.
        /// </summary>
        private async Task<ChatResponse> GeneratePlotResponseWithFallbackAsync(
            AIEngineManager aiEngine,
            NovelProject project,
            string charList,
            string reviewInstructions,
            bool retryWithReview,
            CancellationToken ct)
        {
            try
            {
                return await GeneratePlotResponseAsync(aiEngine, project, charList, reviewInstructions, retryWithReview, ct);
            }
            catch (InvalidOperationException ex) when (IsRecoverablePlotGenerationFailure(ex.Message))
            {
                ProgressChanged?.Invoke("情节架构模型连续没有给出最终JSON，正在生成本地保底大纲，避免无大纲自由写作...");
                return new ChatResponse
                {
                    Success = true,
                    Content = BuildFallbackPlotJson(project, charList, reviewInstructions),
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Same two-step pattern as the character call on the plot route. It makes one no-reasoning
        /// retry after a reasoning-only failure, combines the error text when both fail, and throws
        /// an InvalidOperationException for any remaining failure.
        /// </summary>
        private async Task<ChatResponse> GeneratePlotResponseAsync(
            AIEngineManager aiEngine,
            NovelProject project,
            string charList,
            string reviewInstructions,
            bool retryWithReview,
            CancellationToken ct)
        {
            var request = BuildPlotRequest(project, charList, reviewInstructions, retryWithoutReasoning: false, retryWithReview);
            var response = await aiEngine.ChatAsync("plot_structure", request, ct);

            if (!response.Success && IsReasoningOnlyFailure(response.Error))
            {
                ProgressChanged?.Invoke($"情节架构模型未返回最终JSON：{response.Error} 正在关闭思考并重试JSON输出...");
                var retryRequest = BuildPlotRequest(project, charList, reviewInstructions, retryWithoutReasoning: true, retryWithReview);
                var retry = await aiEngine.ChatAsync("plot_structure", retryRequest, ct);
                if (retry.Success)
                {
                    response = retry;
                    ProgressChanged?.Invoke("情节架构重试成功，已收到最终JSON。");
                }
                else
                {
                    response.Error = $"首次失败：{response.Error}；关闭思考重试失败：{retry.Error}";
                }
            }

            if (!response.Success)
            {
                throw new InvalidOperationException("AI生成情节失败：" + response.Error);
            }

            return response;
        }

        /// <summary>
        /// Bad review output never makes this throw. The editing route is asked once, and asked
        /// again with strict JSON instructions if the reply did not parse. A rule-based local
        /// review is used when a call fails or both replies are unparseable. A failed first call
        /// skips the strict retry, and exceptions thrown by ChatAsync itself are not caught here.
        /// </summary>
        private async Task<OutlineQualityReview> ReviewOutlineQualityAsync(
            AIEngineManager aiEngine,
            NovelProject project,
            string outlineType,
            string outlineJson,
            int passScore,
            string criteria,
            CancellationToken ct)
        {
            var request = BuildOutlineReviewRequest(project, outlineType, outlineJson, passScore, criteria, strictJsonRetry: false);
            var response = await aiEngine.ChatAsync("editing", request, ct);

            if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
            {
                var error = response.Error ?? "审查模型未返回内容";
                return BuildLocalOutlineReview(project, outlineType, outlineJson, passScore, $"AI审查失败：{error}");
            }

            if (TryParseOutlineQualityReview(response.Content, passScore, out var parsedReview))
            {
                return parsedReview;
            }

            var retryRequest = BuildOutlineReviewRequest(project, outlineType, outlineJson, passScore, criteria, strictJsonRetry: true);
            var retryResponse = await aiEngine.ChatAsync("editing", retryRequest, ct);
            if (retryResponse.Success && !string.IsNullOrWhiteSpace(retryResponse.Content)
                && TryParseOutlineQualityReview(retryResponse.Content, passScore, out var retryParsedReview))
            {
                // The with expression copies the record, changing only Summary so the progress
                // message shows the strict retry was needed.
                return retryParsedReview with
                {
                    Summary = "严格JSON复审成功。" + retryParsedReview.Summary
                };
            }

            // The reason tells an unparseable second reply apart from a failed second call, and
            // becomes the first finding of the local review.
            var reason = retryResponse.Success ? "AI审查输出两次都不是有效JSON，已切换本地规则评分。" : $"AI审查重试失败：{retryResponse.Error}";
            return BuildLocalOutlineReview(project, outlineType, outlineJson, passScore, reason);
        }

        /// <summary>
        /// Plot request builder: temperature 0.78 normally and 0.2 for the no-reasoning retry, with
        /// 6800 or 7500 max tokens; a review-guided redo keeps the normal temperature. Unlike the
        /// character builder, the strict JSON line comes before the review notes, which are cut to
        /// 700 characters and appended last.
        /// </summary>
        private ChatRequest BuildPlotRequest(
            NovelProject project,
            string charList,
            string reviewInstructions,
            bool retryWithoutReasoning,
            bool retryWithReview)
        {
            var systemPrompt = retryWithoutReasoning
                ? BuildPlotSystemPrompt(project) + "\n\n重要：关闭思考，不要输出 reasoning_content、分析过程、解释或草稿。只输出最终JSON对象。"
                : BuildPlotSystemPrompt(project);

            var userPrompt = retryWithoutReasoning
                ? BuildPlotUserPrompt(project, charList) + "\n\n请立刻输出最终JSON。第一个字符必须是 {，最后一个字符必须是 }。不要输出任何推理、说明、Markdown或自然语言。"
                : BuildPlotUserPrompt(project, charList);

            if (retryWithReview && !string.IsNullOrWhiteSpace(reviewInstructions))
            {
                userPrompt += $"\n\n【上次情节架构审查意见】\n{CompactText(reviewInstructions, 700)}\n请按这些问题重做完整情节JSON，不要只修补局部。";
            }

            return new ChatRequest
            {
                SystemPrompt = systemPrompt,
                UserPrompt = userPrompt,
                Config = new AIModelConfig
                {
                    Temperature = retryWithoutReasoning ? 0.2 : 0.78,
                    MaxTokens = retryWithoutReasoning ? 7500 : 6800
                }
            };
        }

        /// <summary>
        /// Keeps the draft only if it has at least 8 nodes, a largest EndChapter reaching the
        /// target and at least 2 foreshadowings; otherwise the local staged outline replaces it.
        /// Example: 10 nodes ending at chapter 90 of a 100-chapter target fail coverage and are
        /// replaced. If parsing throws, the raw content passes through.
        /// </summary>
        private string NormalizePlotResponseForReview(
            NovelProject project,
            string charList,
            string content,
            string reviewInstructions)
        {
            try
            {
                var (nodes, foreshadowings, _) = ParsePlotJson(content, project.Id);
                // Math.Max treats a target of 0 or less as 1 chapter.
                var targetChapters = Math.Max(1, project.TargetChapterCount);
                var coveredUntil = nodes.Count == 0 ? 0 : nodes.Max(n => n.EndChapter);
                if (nodes.Count >= 8 && coveredUntil >= targetChapters && foreshadowings.Count >= 2)
                {
                    return content;
                }

                ProgressChanged?.Invoke("情节架构结果未完整覆盖目标章节，已自动补齐为阶段大纲后再审查。");
                return BuildFallbackPlotJson(project, charList, reviewInstructions);
            }
            catch
            {
                return content;
            }
        }

        /// <summary>
        /// Review outcome shared by AI and local scoring: Passed is decided against the pass mark,
        /// Summary goes into progress messages, and RevisionInstructions feed the next prompt.
        /// </summary>
        private sealed record OutlineQualityReview(int Score, bool Passed, string Summary, string RevisionInstructions);

        /// <summary>
        /// Requests exactly the keys TryParseOutlineQualityReview reads: score, passed, issues and
        /// revisionInstructions. In this verbatim interpolated string, doubled braces print literal
        /// braces and doubled quotes print one quote.
        /// </summary>
        private static string BuildOutlineReviewSystemPrompt(string outlineType, int passScore)
        {
            return $@"/no_think
你是小说开发总编辑，负责审查AI生成的{outlineType}质量。请严格评分，不要客气。
只输出JSON，不要输出Markdown或解释。
评分低于{passScore}必须判定 passed=false。
JSON格式：{{""score"": 0-100, ""passed"": true/false, ""issues"": [""问题1""], ""revisionInstructions"": ""重做时必须遵守的具体修改指令""}}";
        }

        /// <summary>
        /// The strict retry adds no-reasoning and single-object lines to both prompts and lowers
        /// temperature from 0.2 to 0.1. The outline is condensed first to keep the prompt short,
        /// while the reply may use up to 20000 tokens.
        /// </summary>
        private ChatRequest BuildOutlineReviewRequest(
            NovelProject project,
            string outlineType,
            string outlineJson,
            int passScore,
            string criteria,
            bool strictJsonRetry)
        {
            var systemPrompt = BuildOutlineReviewSystemPrompt(outlineType, passScore);
            if (strictJsonRetry)
            {
                systemPrompt += "\n\n重要：关闭思考，不要输出 reasoning_content、解释、前言、后记或代码块。回答必须是单个JSON对象。";
            }

            var payload = BuildCompactOutlineReviewPayload(project, outlineType, outlineJson, strictJsonRetry);
            var userPrompt = BuildOutlineReviewUserPrompt(project, outlineType, payload, criteria);
            if (strictJsonRetry)
            {
                userPrompt += "\n\n请立刻输出单个JSON对象，第一个字符必须是 {，最后一个字符必须是 }。issues 必须是字符串数组。";
            }

            return new ChatRequest
            {
                SystemPrompt = systemPrompt,
                UserPrompt = userPrompt,
                Config = new AIModelConfig
                {
                    Temperature = strictJsonRetry ? 0.1 : 0.2,
                    MaxTokens = 20000
                }
            };
        }

        /// <summary>
        /// Project context is capped at 260 characters each for description and writing prompt; the
        /// criteria and condensed outline follow under their own headings.
        /// </summary>
        private static string BuildOutlineReviewUserPrompt(NovelProject project, string outlineType, string outlineJson, string criteria)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"小说：《{project.Title}》");
            sb.AppendLine($"模式：{project.Mode}");
            sb.AppendLine($"类型：{project.Genre}，篇幅：{project.Length}，目标章节：{project.TargetChapterCount}");
            sb.AppendLine($"简介：{CompactText(project.Description, 260)}");
            if (!string.IsNullOrWhiteSpace(project.WritingPrompt))
            {
                sb.AppendLine($"创作要求：{CompactText(project.WritingPrompt, 260)}");
            }

            sb.AppendLine();
            sb.AppendLine("【审查标准】");
            sb.AppendLine(criteria);
            sb.AppendLine();
            sb.AppendLine($"【待审查{outlineType}摘要】");
            sb.AppendLine(outlineJson);
            return sb.ToString();
        }

        /// <summary>
        /// Chooses the summary by comparing outlineType with the literal the callers pass for
        /// characters; any other value is treated as plot. If summarizing throws, the raw JSON is
        /// cut to head and tail: 2400 characters on the strict retry, 3600 otherwise.
        /// </summary>
        private string BuildCompactOutlineReviewPayload(NovelProject project, string outlineType, string outlineJson, bool strictJsonRetry)
        {
            try
            {
                return outlineType == "人物设定"
                    ? BuildCharacterReviewPayload(project, outlineJson)
                    : BuildPlotReviewPayload(project, outlineJson);
            }
            catch
            {
                return LimitReviewPayload(outlineJson, strictJsonRetry ? 2400 : 3600);
            }
        }

        /// <summary>
        /// Lists at most 12 characters and 12 relations, each field cut by CompactText, and states
        /// how many were left out. For example, 16 characters show 12 lines plus one line for the
        /// other 4.
        /// </summary>
        private string BuildCharacterReviewPayload(NovelProject project, string outlineJson)
        {
            var (characters, relations) = ParseCharacterJson(outlineJson, project.Id);
            var sb = new StringBuilder();
            sb.AppendLine($"角色数：{characters.Count}，关系数：{relations.Count}");

            foreach (var c in characters.Take(12))
            {
                sb.AppendLine($"- {c.Name} | {c.Role} | 身份:{CompactText(c.Identity, 24)} | 动机:{CompactText(c.Motivation, 36)} | 弧光:{CompactText(c.Arc, 36)} | 对话:{CompactText(c.DialogueStyle, 24)}");
            }

            if (characters.Count > 12)
            {
                sb.AppendLine($"- 其余角色：{characters.Count - 12} 个，已省略");
            }

            foreach (var r in relations.Take(12))
            {
                sb.AppendLine($"- 关系：{r.SourceName}->{r.TargetName} | {r.Type} | 强度:{r.Strength} | {CompactText(r.Description, 36)}");
            }

            if (relations.Count > 12)
            {
                sb.AppendLine($"- 其余关系：{relations.Count - 12} 条，已省略");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Shows at most 14 nodes with their chapter ranges and 6 foreshadowings, plus omitted
        /// counts, so the reviewer can judge chapter coverage without the full text.
        /// </summary>
        private string BuildPlotReviewPayload(NovelProject project, string outlineJson)
        {
            var (nodes, foreshadowings, _) = ParsePlotJson(outlineJson, project.Id);
            var sb = new StringBuilder();
            sb.AppendLine($"节点数：{nodes.Count}，伏笔数：{foreshadowings.Count}");

            foreach (var n in nodes.Take(14))
            {
                sb.AppendLine($"- {n.Order}. {n.Title} [{n.StartChapter}-{n.EndChapter}] | 冲突:{CompactText(n.ConflictType, 18)} | 基调:{CompactText(n.EmotionalTone, 18)} | 摘要:{CompactText(n.Summary, 80)}");
            }

            if (nodes.Count > 14)
            {
                sb.AppendLine($"- 其余节点：{nodes.Count - 14} 个，已省略");
            }

            foreach (var f in foreshadowings.Take(6))
            {
                sb.AppendLine($"- 伏笔：埋设第{f.SetInChapter}章，回收第{f.ExpectedResolutionChapter}章，内容:{CompactText(f.Content, 50)}");
            }

            if (foreshadowings.Count > 6)
            {
                sb.AppendLine($"- 其余伏笔：{foreshadowings.Count - 6} 个，已省略");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Criteria are plain bullet lines: four general ones, plus an all-new-cast rule in
        /// imitation mode or a respect-the-source rule in continuation mode.
        /// </summary>
        private static string BuildCharacterReviewCriteria(NovelProject project)
        {
            var sb = new StringBuilder();
            sb.AppendLine("- 角色数量、主配反结构、人物关系网络是否完整");
            sb.AppendLine("- 人物动机、目标、身份、说话方式是否具体，避免模板化标签和同质化性格");
            sb.AppendLine("- 角色之间是否有可推动剧情的利益冲突、情感牵连或秘密，而不是空泛关系描述");
            sb.AppendLine("- 是否存在AI痕迹：宏大抽象、俗套人设、万能苦难背景、口号式成长弧光");
            if (project.Mode == CreationMode.Imitation)
            {
                sb.AppendLine("- 仿写模式下必须是全新角色，不得沿用参考原文人物姓名、关系和具体经历");
            }
            if (project.Mode == CreationMode.Continuation)
            {
                sb.AppendLine("- 续写模式下应尊重原文承接状态和已知人物关系");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same shape for plot: four general lines and one extra line for imitation or
        /// continuation; other modes get only the general lines.
        /// </summary>
        private static string BuildPlotReviewCriteria(NovelProject project)
        {
            var sb = new StringBuilder();
            sb.AppendLine("- 情节节点是否覆盖目标章节，起承转合、冲突升级和阶段目标是否清晰");
            sb.AppendLine("- 每个节点是否有具体事件、场景、冲突和人物行动，避免空泛主题口号");
            sb.AppendLine("- 伏笔是否具体、可回收，不能只是模糊悬念或AI式章末钩子");
            sb.AppendLine("- 节奏是否有变化，避免每一幕都是同样的危机、反转、顿悟模板");
            if (project.Mode == CreationMode.Imitation)
            {
                sb.AppendLine("- 仿写模式下必须是全新剧情，不得续写参考原文、沿用原文未完成事件或结局方向");
            }
            if (project.Mode == CreationMode.Continuation)
            {
                sb.AppendLine("- 续写模式下必须从原文结尾自然接续，不能重置时间、地点、人物认知和未完成事件");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the review JSON after ExtractJson repair. A missing score counts as 0, and passed
        /// needs both the model's flag and score &gt;= passScore, so a model saying passed at 70
        /// against 76 still fails. A non-integer score such as 85.5 or a quoted number makes
        /// GetInt32 throw. The method then returns false with a zero-score review holding the raw
        /// text.
        /// </summary>
        private static bool TryParseOutlineQualityReview(string raw, int passScore, out OutlineQualityReview review)
        {
            try
            {
                using var doc = JsonDocument.Parse(ExtractJson(raw));
                var root = doc.RootElement;
                var score = root.TryGetProperty("score", out var scoreEl) ? scoreEl.GetInt32() : 0;
                var passed = root.TryGetProperty("passed", out var passedEl) && passedEl.GetBoolean() && score >= passScore;
                var issues = new List<string>();
                if (root.TryGetProperty("issues", out var issuesEl) && issuesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var issue in issuesEl.EnumerateArray())
                    {
                        var text = issue.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            issues.Add(text);
                        }
                    }
                }

                var revisionInstructions = root.TryGetProperty("revisionInstructions", out var rev) ? rev.GetString() ?? string.Empty : string.Empty;
                // Summary joins at most the first four issues; a blank revisionInstructions falls
                // back to that summary, so a rework always gets some note.
                var summary = issues.Count == 0 ? "未列出具体问题。" : string.Join("；", issues.Take(4));
                if (string.IsNullOrWhiteSpace(revisionInstructions))
                {
                    revisionInstructions = summary;
                }

                review = new OutlineQualityReview(score, passed, summary, revisionInstructions);
                return true;
            }
            catch
            {
                review = new OutlineQualityReview(0, false, "审查结果不是有效JSON。", raw);
                return false;
            }
        }

        /// <summary>
        /// Rule-based substitute for the AI reviewer: it reparses the outline strictly, then by
        /// regex, and dispatches on the same outline-type literal used elsewhere.
        /// </summary>
        private OutlineQualityReview BuildLocalOutlineReview(
            NovelProject project,
            string outlineType,
            string outlineJson,
            int passScore,
            string fallbackReason)
        {
            if (outlineType == "人物设定")
            {
                var (characters, relations) = ParseCharacterJson(outlineJson, project.Id);
                return BuildLocalCharacterReview(project, characters, relations, passScore, fallbackReason);
            }

            var (nodes, foreshadowings, _) = ParsePlotJson(outlineJson, project.Id);
            return BuildLocalPlotReview(project, nodes, foreshadowings, passScore, fallbackReason);
        }

        /// <summary>
        /// Starts from 88 and subtracts fixed penalties. They are 18 for too few characters, 14
        /// without a protagonist, 10 without an antagonist, 4 per placeholder name up to 20, and 3
        /// per character missing dialogue style, motivation or arc, up to 18. Too few relations and
        /// a suspect imitation relation cost 10 each. Example: a full cast lacking an antagonist
        /// and with too few relations scores 88 - 10 - 10 = 68, below 72.
        /// </summary>
        private static OutlineQualityReview BuildLocalCharacterReview(
            NovelProject project,
            List<Character> characters,
            List<CharRelationTemp> relations,
            int passScore,
            string fallbackReason)
        {
            const int baseScore = 88;
            var score = baseScore;
            var findings = new List<string>();
            // Repeats the length-to-count mapping of GenerateCharactersAsync, so both expect, for
            // example, 12 characters for Long.
            var targetCount = project.Length switch
            {
                NovelLength.Short => 5,
                NovelLength.Medium => 8,
                NovelLength.Long => 12,
                NovelLength.ExtraLong => 16,
                _ => 8
            };

            if (characters.Count < targetCount)
            {
                score -= 18;
                findings.Add($"角色数量仅 {characters.Count} 个，低于目标 {targetCount} 个。");
            }

            if (!characters.Any(c => c.Role == CharacterRole.Protagonist))
            {
                score -= 14;
                findings.Add("缺少明确主角。");
            }

            if (!characters.Any(c => c.Role == CharacterRole.Antagonist))
            {
                score -= 10;
                findings.Add("缺少明确反派或主要对手。");
            }

            // A name counts as a placeholder if it starts with one of three generic role labels,
            // which includes being equal to one; three such names cost 12 points.
            var placeholderCount = characters.Count(c =>
                string.Equals(c.Name, "主角", StringComparison.Ordinal) ||
                string.Equals(c.Name, "配角", StringComparison.Ordinal) ||
                string.Equals(c.Name, "支线人物", StringComparison.Ordinal) ||
                c.Name.StartsWith("主角", StringComparison.Ordinal) ||
                c.Name.StartsWith("配角", StringComparison.Ordinal) ||
                c.Name.StartsWith("支线人物", StringComparison.Ordinal));
            if (placeholderCount > 0)
            {
                score -= Math.Min(20, placeholderCount * 4);
                findings.Add("存在占位符式角色命名，人物辨识度不足。");
            }

            var vagueFieldCount = characters.Count(c =>
                string.IsNullOrWhiteSpace(c.DialogueStyle) ||
                string.IsNullOrWhiteSpace(c.Motivation) ||
                string.IsNullOrWhiteSpace(c.Arc));
            if (vagueFieldCount > 0)
            {
                score -= Math.Min(18, vagueFieldCount * 3);
                findings.Add("部分角色缺少对话风格、动机或成长弧光等关键字段。");
            }

            // Needs at least two relations, or a third of the cast when that is larger: 12
            // characters need 4.
            if (relations.Count < Math.Max(2, characters.Count / 3))
            {
                score -= 10;
                findings.Add("人物关系偏少，冲突和牵连不够支撑长篇剧情。");
            }

            if (project.Mode == CreationMode.Imitation && relations.Any(r =>
                    (r.SourceName + r.TargetName).Contains("原文", StringComparison.OrdinalIgnoreCase)))
            {
                score -= 10;
                findings.Add("仿写模式下疑似带入参考原文关系。");
            }

            // All penalties together reach 100, so 88 can fall to -12; clamping keeps the score
            // within 0 to 100.
            score = Math.Clamp(score, 0, 100);
            // The fallback reason always appears in the summary, either appended to the no-issue
            // sentence or inserted first. The summary keeps four entries, so at most three
            // findings follow the reason, while the instructions skip only the reason and keep
            // every finding.
            if (findings.Count == 0)
            {
                findings.Add("本地规则未发现明显结构性问题。" + fallbackReason);
            }
            else
            {
                findings.Insert(0, fallbackReason);
            }

            var summary = string.Join("；", findings.Take(4));
            var instructions = string.Join(" ", findings.Skip(1));
            if (string.IsNullOrWhiteSpace(instructions))
            {
                instructions = "补全关键字段，提升关系冲突与角色辨识度。";
            }

            return new OutlineQualityReview(score, score >= passScore, summary, instructions);
        }

        /// <summary>
        /// Plot scoring from 88 subtracts 16 below 8 nodes, 18 when the last EndChapter falls short
        /// of the target, and 12 for too many generic titles. Any blank or sub-30-character summary
        /// costs 10, and fewer than 2 foreshadowings cost 8. Against 76, the 16 or 18 penalty alone
        /// fails the outline, while 12 alone gives exactly 76 and passes.
        /// </summary>
        private static OutlineQualityReview BuildLocalPlotReview(
            NovelProject project,
            List<PlotNode> nodes,
            List<Foreshadowing> foreshadowings,
            int passScore,
            string fallbackReason)
        {
            const int baseScore = 88;
            var score = baseScore;
            var findings = new List<string>();
            var targetChapters = Math.Max(1, project.TargetChapterCount);

            if (nodes.Count < 8)
            {
                score -= 16;
                findings.Add("情节节点过少，难以覆盖整部长篇的阶段推进。");
            }

            var coveredUntil = nodes.Count == 0 ? 0 : nodes.Max(n => n.EndChapter);
            if (coveredUntil < targetChapters)
            {
                score -= 18;
                findings.Add($"情节节点仅覆盖到第 {coveredUntil} 章，未覆盖目标第 {targetChapters} 章。");
            }

            // A title counts as generic if it holds the local outline's numbered stage label or
            // the strict parser's untitled default. Up to a third of the nodes may be generic. An
            // 18-stage local outline has six numbered titles, stages 12 to 17, against a limit of
            // 6, so it is not penalized.
            var genericTitleCount = nodes.Count(n => n.Title.Contains("阶段推进") || n.Title.Contains("未命名"));
            if (genericTitleCount > Math.Max(1, nodes.Count / 3))
            {
                score -= 12;
                findings.Add("阶段标题偏模板化，辨识度不足。");
            }

            var thinSummaryCount = nodes.Count(n => string.IsNullOrWhiteSpace(n.Summary) || n.Summary.Length < 30);
            if (thinSummaryCount > 0)
            {
                score -= 10;
                findings.Add("部分情节节点缺少足够具体的事件摘要。");
            }

            if (foreshadowings.Count < 2)
            {
                score -= 8;
                findings.Add("伏笔数量偏少，长篇支撑力不足。");
            }

            // The plot penalties sum to 64, so the score stays between 24 and 88 before clamping.
            score = Math.Clamp(score, 0, 100);
            if (findings.Count == 0)
            {
                findings.Add("本地规则未发现明显结构性问题。" + fallbackReason);
            }
            else
            {
                findings.Insert(0, fallbackReason);
            }

            var summary = string.Join("；", findings.Take(4));
            var instructions = string.Join(" ", findings.Skip(1));
            if (string.IsNullOrWhiteSpace(instructions))
            {
                instructions = "确保覆盖目标章节，并让阶段节点更具体。";
            }

            return new OutlineQualityReview(score, score >= passScore, summary, instructions);
        }

        /// <summary>
        /// Keeps the first and last halves of maxChars with an omission marker between, so the
        /// result is slightly longer than maxChars. With 3600, the first 1800 and last 1800
        /// characters are kept; for an odd limit the tail gets the extra character.
        /// </summary>
        private static string LimitReviewPayload(string text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length <= maxChars)
            {
                return text;
            }

            var headChars = maxChars / 2;
            var tailChars = maxChars - headChars;
            return text[..headChars] + "\n\n……（中段为控制审查长度已省略）……\n\n" + text[^tailChars..];
        }

        /// <summary>
        /// Collapses every whitespace run to one space, trims, and cuts to maxChars including a
        /// trailing ellipsis: with maxChars 24, a 30-character text becomes 23 characters plus the
        /// ellipsis. Null or blank input gives an empty string.
        /// </summary>
        private static string CompactText(string? text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = Regex.Replace(text, @"\s+", " ").Trim();
            return normalized.Length <= maxChars
                ? normalized
                : normalized[..Math.Max(0, maxChars - 1)] + "…";
        }

        /// <summary>
        /// Turns the review history into one numbered block. Blank entries are dropped and each
        /// kept entry is cut to 260 characters. An optional generation error is appended as an
        /// output-problem entry cut to 180, and only the last three entries survive. Example: four
        /// past notes plus an error keep notes 3 and 4 and the error; no entries gives an empty
        /// string.
        /// </summary>
        private static string BuildCumulativeReviewInstructions(List<string> reviewHistory, string? extraIssue = null)
        {
            var items = reviewHistory
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => CompactText(item, 260))
                .ToList();

            if (!string.IsNullOrWhiteSpace(extraIssue))
            {
                items.Add("模型输出问题：" + CompactText(extraIssue, 180));
            }

            if (items.Count == 0)
            {
                return string.Empty;
            }

            var recent = items.TakeLast(3).ToList();
            var sb = new StringBuilder();
            sb.AppendLine("请综合修正以下累计问题，优先解决具体性、因果链、人物差异和逻辑漏洞：");
            for (var i = 0; i < recent.Count; i++)
            {
                sb.AppendLine($"{i + 1}. {recent[i]}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Classifies engine errors by substring, ignoring case: any of three markers means the
        /// model produced only reasoning and no final JSON. It also works on the wrapped exception
        /// messages, since the markers survive the prefix.
        /// </summary>
        private static bool IsReasoningOnlyFailure(string? error)
        {
            return !string.IsNullOrWhiteSpace(error) &&
                   (error.Contains("reasoning_content", StringComparison.OrdinalIgnoreCase) ||
                    error.Contains("推理草稿", StringComparison.OrdinalIgnoreCase) ||
                    error.Contains("深度思考", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Plot-side name for the same rule as IsRecoverableGenerationFailure.
        /// </summary>
        private static bool IsRecoverablePlotGenerationFailure(string? error)
        {
            return IsRecoverableGenerationFailure(error);
        }

        /// <summary>
        /// Recoverable means a reasoning-only failure or an error mentioning a missing final
        /// answer; only these lead to a rework or to local JSON, any other error aborts generation.
        /// </summary>
        private static bool IsRecoverableGenerationFailure(string? error)
        {
            return IsReasoningOnlyFailure(error) ||
                   (!string.IsNullOrWhiteSpace(error) &&
                    error.Contains("没有最终答案", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a complete cast of charCount characters locally, serialized in the shape the
        /// parsers read. Slot roles follow the padding rule of EnsureMinimumCharacterSet and names
        /// avoid existing ones. Background, motivation, goal and arc are replaced with
        /// project-aware text, with review notes folded into background and arc.
        /// </summary>
        private static string BuildFallbackCharacterJson(
            NovelProject project,
            int charCount,
            List<Character> existing,
            string reviewInstructions)
        {
            var existingNames = new HashSet<string>(existing.Select(c => c.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            // Starts empty, unlike in EnsureMinimumCharacterSet, because no parsed names exist
            // yet.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var characters = new List<Character>();
            var relations = new List<object>();
            for (var i = 1; i <= charCount; i++)
            {
                var role = i switch
                {
                    1 => CharacterRole.Protagonist,
                    2 => CharacterRole.Antagonist,
                    3 => CharacterRole.Mentor,
                    <= 6 => CharacterRole.Supporting,
                    _ => CharacterRole.Minor
                };

                var character = CreateFallbackCharacter(project.Id, i, role, existingNames, usedNames);
                character.Background = BuildFallbackCharacterBackground(project, role, reviewInstructions);
                character.Motivation = BuildFallbackCharacterMotivation(project, role);
                character.Goal = BuildFallbackCharacterGoal(project, role);
                character.Arc = BuildFallbackCharacterArc(project, role, reviewInstructions);
                characters.Add(character);
            }

            // Relations form a star from the first character: slot 2 is a one-way enemy of
            // strength 4, slot 3 a two-way friend, and later slots a two-way Other tie of strength
            // 3. Eight characters yield 7 relations.
            for (var i = 1; i < characters.Count; i++)
            {
                relations.Add(new
                {
                    sourceName = characters[0].Name,
                    targetName = characters[i].Name,
                    type = i switch
                    {
                        1 => RelationshipType.Enemy.ToString(),
                        2 => RelationshipType.Friendship.ToString(),
                        _ => RelationshipType.Other.ToString()
                    },
                    strength = i == 1 ? 4 : 3,
                    description = i == 1
                        ? "围绕核心利益和价值选择形成持续冲突。"
                        : "与主角存在具体利益、旧事或信息交换，能推动阶段剧情。",
                    isBidirectional = i != 1
                });
            }

            // Keys and enum names mirror SerializeCharacterJson, so the strict parser reads this
            // JSON directly.
            var json = new
            {
                characters = characters.Select(c => new
                {
                    name = c.Name,
                    role = c.Role.ToString(),
                    gender = c.Gender,
                    age = c.Age,
                    identity = c.Identity,
                    appearance = c.Appearance,
                    personality = c.Personality,
                    personalityTags = c.PersonalityTags,
                    mbtiType = c.MbtiType,
                    background = c.Background,
                    motivation = c.Motivation,
                    goal = c.Goal,
                    abilities = c.Abilities,
                    arc = c.Arc,
                    dialogueStyle = c.DialogueStyle,
                    catchphrase = c.Catchphrase,
                    color = c.Color
                }),
                relations
            };

            return JsonSerializer.Serialize(json);
        }

        /// <summary>
        /// Only the protagonist's background mentions the project, using the description, or the
        /// title when the description is blank; review notes are appended verbatim for every role.
        /// </summary>
        private static string BuildFallbackCharacterBackground(NovelProject project, CharacterRole role, string reviewInstructions)
        {
            var baseProjectInfo = string.IsNullOrWhiteSpace(project.Description) ? project.Title : project.Description;
            var roleInfo = role switch
            {
                CharacterRole.Protagonist => "长期处在《" + project.Title + "》核心矛盾边缘，因一次具体选择被推入主线。项目核心信息：" + baseProjectInfo,
                CharacterRole.Antagonist => "掌握与主线利益相关的资源或信息，行动并非单纯作恶，而是为了维护自己的秩序。",
                CharacterRole.Mentor => "与主角有现实协作关系，也保留自己的利益边界和秘密。",
                _ => "与主线事件存在明确利益、旧事或信息关联。"
            };

            return string.IsNullOrWhiteSpace(reviewInstructions)
                ? roleInfo
                : roleInfo + " 设计时需回应审查意见：" + reviewInstructions;
        }

        private static string BuildFallbackCharacterMotivation(NovelProject project, CharacterRole role)
        {
            return role switch
            {
                CharacterRole.Protagonist => "查清核心事件背后的真实因果，并在利益压力中保住自己的判断。",
                CharacterRole.Antagonist => "阻止主角触及会改变既有利益格局的真相。",
                CharacterRole.Mentor => "借主线事件解决自身困境，同时判断主角是否值得信任。",
                _ => "在主线变化中维护自身利益，并提供关键阻力或线索。"
            };
        }

        private static string BuildFallbackCharacterGoal(NovelProject project, CharacterRole role)
        {
            return role switch
            {
                CharacterRole.Protagonist => "推进调查或行动，逐步获得能改变局面的证据和盟友。",
                CharacterRole.Antagonist => "控制信息流向，迫使主角在代价和真相之间选择。",
                CharacterRole.Mentor => "在协作中完成自己的目标，并推动主角看到盲区。",
                _ => "在不同阶段制造具体事件、提供线索或改变人物关系。"
            };
        }

        /// <summary>
        /// With review notes present, a fixed sentence asking for arcs grounded in concrete choices
        /// is appended; the notes themselves are not copied here.
        /// </summary>
        private static string BuildFallbackCharacterArc(NovelProject project, CharacterRole role, string reviewInstructions)
        {
            var baseArc = role switch
            {
                CharacterRole.Protagonist => "从被局势推着走，到能主动识别利益结构并承担选择后果。",
                CharacterRole.Antagonist => "从稳控局面，到因关键秘密暴露而不得不亲自下场。",
                CharacterRole.Mentor => "从保持距离，到在关键节点做出有代价的协助。",
                _ => "从局部功能人物，发展出能影响主线判断的具体立场。"
            };

            return string.IsNullOrWhiteSpace(reviewInstructions)
                ? baseArc
                : baseArc + " 弧光必须具体落在事件选择上，避免口号式成长。";
        }

        /// <summary>
        /// Splits the target chapters evenly into 8 to 18 stages (target / 12, clamped) with
        /// contiguous integer ranges ending at the target, and adds three foreshadowings at fixed
        /// fractions. Example: 100 chapters give 8 stages; stage 1 covers 1 to 12, stage 2 covers
        /// 13 to 25, and stage 8 covers 88 to 100. Below 8 chapters neighbouring stages share a
        /// chapter: 3 chapters give stages 1 to 3 chapter 1, stages 4 to 6 chapter 2, 7 and 8 chapter 3.
        /// </summary>
        private static string BuildFallbackPlotJson(NovelProject project, string charList, string reviewInstructions)
        {
            var targetChapters = Math.Max(1, project.TargetChapterCount);
            var stageCount = Math.Clamp(targetChapters / 12, 8, 18);
            var nodes = new List<object>();

            for (var i = 0; i < stageCount; i++)
            {
                var startChapter = (i * targetChapters / stageCount) + 1;
                var endChapter = Math.Max(startChapter, ((i + 1) * targetChapters) / stageCount);
                // Named titles cover stages 1 to 11; beyond that, the last stage gets a closing
                // title and the rest get a numbered generic title.
                var title = i switch
                {
                    0 => "开局立局",
                    1 => "关系入局",
                    2 => "第一次反击",
                    3 => "旧账浮现",
                    4 => "利益换位",
                    5 => "暗线合流",
                    6 => "中盘失衡",
                    7 => "代价显形",
                    8 => "真相逼近",
                    9 => "决断前夜",
                    10 => "终局对峙",
                    _ => i == stageCount - 1 ? "余波落点" : $"阶段推进{i + 1}"
                };

                // Every third stage, starting with the first, is an Act and the rest are Scenes.
                // Conflict and tone change by thirds: with 8 stages, stages 1 to 2, 3 to 5 and 6
                // to 8 share a phase. Stages 2, 5 and 8 are flagged as foreshadowing nodes.
                nodes.Add(new
                {
                    type = i % 3 == 0 ? PlotNodeType.Act.ToString() : PlotNodeType.Scene.ToString(),
                    title,
                    summary = BuildFallbackPlotSummary(project, startChapter, endChapter, reviewInstructions),
                    order = i + 1,
                    startChapter,
                    endChapter,
                    sceneSetting = "根据项目设定选择与人物利益直接相关的现实场景，不使用空泛舞台。",
                    conflictType = i < stageCount / 3 ? "目标冲突与关系试探" : i < stageCount * 2 / 3 ? "利益冲突与秘密暴露" : "价值选择与终局代价",
                    emotionalTone = i < stageCount / 3 ? "克制、试探、暗流" : i < stageCount * 2 / 3 ? "压迫、摇摆、破局" : "冷静、决断、余波",
                    involvedCharacterNames = ExtractCharacterNamesForFallback(charList),
                    isForeshadowing = i == 1 || i == 4 || i == 7
                });
            }

            var json = new
            {
                plotNodes = nodes,
                foreshadowings = new[]
                {
                    new
                    {
                        // For 100 chapters the three foreshadowings are set at 10, 25 and 33 and
                        // resolved at 70, 90 and 100; Math.Max keeps every chapter at 1 or later
                        // for small targets.
                        content = "早期出现的一件不起眼物证或旧账，在中后段改变人物判断。",
                        setInChapter = Math.Max(1, targetChapters / 10),
                        expectedResolutionChapter = Math.Max(1, targetChapters * 7 / 10)
                    },
                    new
                    {
                        content = "某个角色刻意回避的关系或承诺，在终局前成为必须支付的代价。",
                        setInChapter = Math.Max(1, targetChapters / 4),
                        expectedResolutionChapter = Math.Max(1, targetChapters * 9 / 10)
                    },
                    new
                    {
                        content = "主角最初以为只是策略选择的小事，最终暴露其真实价值立场。",
                        setInChapter = Math.Max(1, targetChapters / 3),
                        expectedResolutionChapter = targetChapters
                    }
                }
            };

            return JsonSerializer.Serialize(json);
        }

        /// <summary>
        /// Uses the description, or the writing prompt when the description is blank, and appends
        /// review notes verbatim; these summaries are far longer than the 30-character threshold of
        /// the local plot review.
        /// </summary>
        private static string BuildFallbackPlotSummary(NovelProject project, int startChapter, int endChapter, string reviewInstructions)
        {
            var source = string.IsNullOrWhiteSpace(project.Description) ? project.WritingPrompt : project.Description;
            var summary = $"第{startChapter}-{endChapter}章：围绕《{project.Title}》的核心矛盾推进本阶段剧情。项目核心信息：{source}。让主要人物在具体事件中暴露目标、交换利益、做出选择，并把上一阶段留下的线索推进到新的因果后果。避免重复同一种施压、暗查、反转模板。";
            return string.IsNullOrWhiteSpace(reviewInstructions) ? summary : summary + " 本阶段必须回应上次审查意见：" + reviewInstructions;
        }

        /// <summary>
        /// Returns no names for the placeholder list, which starts with a full-width parenthesis.
        /// Otherwise it splits on the enumeration comma, skips names beginning with a generic
        /// supporting-role label, and keeps at most five.
        /// </summary>
        private static List<string> ExtractCharacterNamesForFallback(string charList)
        {
            return string.IsNullOrWhiteSpace(charList) || charList.StartsWith("（", StringComparison.Ordinal)
                ? new List<string>()
                : charList.Split('、', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(name => !string.IsNullOrWhiteSpace(name) && !name.StartsWith("配角", StringComparison.Ordinal))
                    .Take(5)
                    .ToList();
        }

        // ==================== Prompt构建 ====================

        private string BuildCharacterSystemPrompt(NovelProject project, int charCount)
        {
            // Maps the genre to a Chinese label for the prompt, with a generic label for unlisted
            // genres; BuildPlotSystemPrompt repeats the same mapping.
            var genreStr = project.Genre switch
            {
                NovelGenre.Romance => "言情", NovelGenre.Fantasy => "奇幻", NovelGenre.SciFi => "科幻",
                NovelGenre.Mystery => "悬疑", NovelGenre.Urban => "都市", NovelGenre.Historical => "历史",
                NovelGenre.Wuxia => "武侠", NovelGenre.Horror => "恐怖", NovelGenre.LightNovel => "轻小说",
                NovelGenre.Isekai => "穿越", _ => "其他"
            };

            // The template shows the exact keys and enum names ParseCharacterJsonStrict expects;
            // doubled braces and quotes in this verbatim interpolated string print as single
            // characters.
            return $@"/no_think
你是一位资深小说角色设计师，精通{genreStr}类型小说的人物塑造。
请根据给定的小说信息，设计{charCount}个角色，包含主角、配角、反派和次要角色。

要求：
- 每个角色要有独特的性格和明确的动机
- 角色之间要有关系网络（亲情/爱情/友情/敌对/师徒等）
- 年龄、性格要多样化，不要雷同
- 不要思考，直接输出JSON

请严格按以下JSON格式返回，不要包含任何其他文字，必须返回{charCount}个角色：
{{
  ""characters"": [
    {{ ""name"": ""角色名"", ""role"": ""Protagonist"", ""gender"": ""男"", ""age"": 20, ""identity"": ""身份"", ""appearance"": ""外貌"", ""personality"": ""性格"", ""personalityTags"": [""标签1""], ""mbtiType"": ""INTJ"", ""background"": ""背景"", ""motivation"": ""动机"", ""goal"": ""目标"", ""abilities"": ""能力"", ""arc"": ""成长弧光"", ""dialogueStyle"": ""对话风格"", ""catchphrase"": ""口头禅"", ""color"": ""#6366F1"" }},
    {{ ""name"": ""角色名2"", ""role"": ""Antagonist"", ""gender"": ""女"", ""age"": 25, ""identity"": ""身份"", ""appearance"": ""外貌"", ""personality"": ""性格"", ""personalityTags"": [""标签1""], ""mbtiType"": ""ENTJ"", ""background"": ""背景"", ""motivation"": ""动机"", ""goal"": ""目标"", ""abilities"": ""能力"", ""arc"": ""成长弧光"", ""dialogueStyle"": ""对话风格"", ""catchphrase"": ""口头禅"", ""color"": ""#EF4444"" }}
  ],
  ""relations"": [
    {{ ""sourceName"": ""角色名"", ""targetName"": ""角色名2"", ""type"": ""Enemy"", ""strength"": 4, ""description"": ""关系描述"", ""isBidirectional"": false }}
  ]
}}";
        }

        /// <summary>
        /// Description and writing prompt are capped at 600 and 500 characters. Existing characters
        /// are listed up to 12 names, with the total count added when there are more; for example,
        /// 15 existing show 12 names and the count 15.
        /// </summary>
        private string BuildCharacterUserPrompt(NovelProject project, int charCount, List<Character> existing)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"小说标题：{project.Title}");
            sb.AppendLine($"类型：{project.Genre}");
            sb.AppendLine($"篇幅：{project.Length}（目标{project.TargetChapterCount}章，约{project.TargetWordCount}字）");
            sb.AppendLine($"简介：{CompactText(project.Description, 600)}");
            if (!string.IsNullOrWhiteSpace(project.WritingPrompt))
                sb.AppendLine($"【创作要求】{CompactText(project.WritingPrompt, 500)}");

            if (existing.Count > 0)
            {
                var names = string.Join("、", existing.Select(c => c.Name).Take(12));
                if (existing.Count > 12) names += $" 等{existing.Count}人";
                sb.AppendLine($"已有角色：{names}");
                sb.AppendLine("请在已有角色基础上补充新角色，避免重复。");
            }

            sb.AppendLine($"请设计{charCount}个角色，字段写具体，但每个字段控制在1-2句，不要堆砌修辞。");
            sb.AppendLine("若信息足够，请优先保证JSON完整性而不是篇幅。");
            return sb.ToString();
        }

        private string BuildPlotSystemPrompt(NovelProject project)
        {
            var genreStr = project.Genre switch
            {
                NovelGenre.Romance => "言情", NovelGenre.Fantasy => "奇幻", NovelGenre.SciFi => "科幻",
                NovelGenre.Mystery => "悬疑", NovelGenre.Urban => "都市", NovelGenre.Historical => "历史",
                NovelGenre.Wuxia => "武侠", NovelGenre.Horror => "恐怖", NovelGenre.LightNovel => "轻小说",
                NovelGenre.Isekai => "穿越", _ => "其他"
            };

            // Built by concatenation instead of interpolation, so single braces in the template
            // stay literal. Its keys match ParsePlotJsonStrict, and it asks that the last node end
            // on the target chapter, which NormalizePlotResponseForReview checks.
            return @"/no_think
你是一位资深小说情节架构师，精通" + genreStr + @"类型小说的情节设计。
请根据给定的小说信息，设计完整的情节架构。

要求：
- 用12-18个阶段性情节节点覆盖全部章节，不要逐章输出；最后一个节点的endChapter必须等于目标章节数
- 设计2-3个伏笔，标注埋设和回收章节
- 每个节点标注涉及角色、场景、冲突和情感基调
- 高潮与低谷交替，冲突层层递进
- 节点summary必须具体到事件、人物行动和因果后果，不能只写主题口号

请严格按以下JSON格式返回，不要包含任何其他文字：
{
  ""plotNodes"": [
    { ""type"": ""Act"", ""title"": ""标题"", ""summary"": ""摘要"", ""order"": 1, ""startChapter"": 1, ""endChapter"": 5, ""sceneSetting"": ""场景"", ""conflictType"": ""冲突"", ""emotionalTone"": ""基调"", ""involvedCharacterNames"": [""角色1""], ""isForeshadowing"": false }
  ],
  ""foreshadowings"": [
    { ""content"": ""伏笔内容"", ""setInChapter"": 1, ""expectedResolutionChapter"": 10 }
  ]
}";
        }

        /// <summary>
        /// Adds word counts and the character list, cut to 160 characters, then one of three
        /// closings by mode. Imitation sends the reference text, up to 2200 characters, as style
        /// only. Continuation sends it, up to 2600, as the story to continue. Other modes, or an
        /// empty reference, get the plain request.
        /// </summary>
        private string BuildPlotUserPrompt(NovelProject project, string charList)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"小说标题：{project.Title}");
            sb.AppendLine($"类型：{project.Genre}");
            sb.AppendLine($"篇幅：{project.Length}（目标{project.TargetChapterCount}章，约{project.TargetWordCount}字，每章约{project.WordsPerChapter}字）");
            sb.AppendLine($"简介：{CompactText(project.Description, 700)}");
            if (!string.IsNullOrWhiteSpace(project.WritingPrompt))
                sb.AppendLine($"【创作要求】{CompactText(project.WritingPrompt, 600)}");
            sb.AppendLine($"已有角色：{CompactText(charList, 160)}");

            // 仿写模式：提供上下文字段(ContinuationContext = 用户提供的参考原文)
            // 仿写的要求是"学习风格形式但生成全新内容"，因此要明确告诉AI：
            //   1) 只能学习语言风格、叙事手法、节奏，不能复刻参考原文的任何剧情
            //   2) 人物、事件、结局方向都必须是全新的
            if (project.Mode == CreationMode.Imitation && !string.IsNullOrWhiteSpace(project.ContinuationContext))
            {
                sb.AppendLine();
                sb.AppendLine("【仿写风格参考·只学习语言风格和叙事节奏，不作为剧情续写上下文】：");
                sb.AppendLine(CompactText(project.ContinuationContext, 2200));
                sb.AppendLine();
                sb.AppendLine($"请基于项目简介和已有角色，设计一套全新的情节架构，用12-18个阶段节点覆盖全部{project.TargetChapterCount}章，最后一个节点endChapter必须是{project.TargetChapterCount}。严禁沿用参考原文的人物姓名、具体剧情、未完成事件或结局方向。");
            }
            else if (project.Mode == CreationMode.Continuation && !string.IsNullOrWhiteSpace(project.ContinuationContext))
            {
                // 续写：必须把原文结尾明确告诉AI，否则会生成与原文割裂的情节
                sb.AppendLine();
                sb.AppendLine("【原文剧情上下文·续写必须从这里自然接续】：");
                sb.AppendLine(CompactText(project.ContinuationContext, 2600));
                sb.AppendLine();
                sb.AppendLine($"请基于以上原文结尾，设计续写部分的情节架构，用12-18个阶段节点覆盖全部{project.TargetChapterCount}章，最后一个节点endChapter必须是{project.TargetChapterCount}。不要重新讲述原文已有的剧情，直接从原文结尾处续写。");
            }
            else
            {
                sb.AppendLine($"请设计完整的情节架构，用12-18个阶段节点覆盖全部{project.TargetChapterCount}章，最后一个节点endChapter必须是{project.TargetChapterCount}。");
            }
            return sb.ToString();
        }

        // ==================== JSON解析 ====================

        private (List<Character> characters, List<CharRelationTemp> relations) ParseCharacterJson(string json, Guid projectId)
        {
            // Repairs the text once, then tries the strict parser and, on any exception, the regex
            // parser on the same repaired text; the regex path returns whatever it finds, possibly
            // nothing.
            var jsonStr = ExtractJson(json);

            try
            {
                return ParseCharacterJsonStrict(jsonStr, projectId);
            }
            catch
            {
                return ParseCharacterJsonFallback(jsonStr, projectId);
            }
        }

        /// <summary>
        /// Any type mismatch throws and sends the whole document to the regex path. GetString on a
        /// non-string, TryGetInt32 on a non-number such as age written as "20", and EnumerateArray
        /// on a non-array all throw InvalidOperationException. Unknown roles and relation types
        /// become Supporting and Other.
        /// </summary>
        private (List<Character> characters, List<CharRelationTemp> relations) ParseCharacterJsonStrict(
            string jsonStr,
            Guid projectId)
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;
            var characters = new List<Character>();
            var relations = new List<CharRelationTemp>();

            // Palette applied by position when a character gives no color; the ninth character
            // wraps back to the first entry.
            var colors = new[] { "#6366F1", "#EC4899", "#10B981", "#F59E0B", "#EF4444", "#8B5CF6", "#06B6D4", "#84CC16" };
            var colorIdx = 0;

            if (root.TryGetProperty("characters", out var chars))
            {
                foreach (var ch in chars.EnumerateArray())
                {
                    var roleStr = GetProp(ch, "role", "Supporting");
                    var role = Enum.TryParse<CharacterRole>(roleStr, out var r) ? r : CharacterRole.Supporting;

                    var c = new Character
                    {
                        ProjectId = projectId,
                        Name = GetProp(ch, "name", "未命名角色"),
                        Role = role,
                        Gender = GetProp(ch, "gender", ""),
                        Age = GetIntProp(ch, "age", 0),
                        Identity = GetProp(ch, "identity", ""),
                        Appearance = GetProp(ch, "appearance", ""),
                        Personality = GetProp(ch, "personality", ""),
                        MbtiType = GetProp(ch, "mbtiType", ""),
                        Background = GetProp(ch, "background", ""),
                        Motivation = GetProp(ch, "motivation", ""),
                        Goal = GetProp(ch, "goal", ""),
                        Abilities = GetProp(ch, "abilities", ""),
                        Arc = GetProp(ch, "arc", ""),
                        DialogueStyle = GetProp(ch, "dialogueStyle", ""),
                        Catchphrase = GetProp(ch, "catchphrase", ""),
                        Color = GetProp(ch, "color", colors[colorIdx % colors.Length])
                    };

                    if (ch.TryGetProperty("personalityTags", out var tags))
                    {
                        c.PersonalityTags = tags.EnumerateArray().Select(t => t.GetString() ?? "").ToList();
                    }

                    characters.Add(c);
                    colorIdx++;
                }
            }

            if (root.TryGetProperty("relations", out var rels))
            {
                foreach (var re in rels.EnumerateArray())
                {
                    var typeStr = GetProp(re, "type", "Other");
                    var type = Enum.TryParse<RelationshipType>(typeStr, out var t) ? t : RelationshipType.Other;

                    relations.Add(new CharRelationTemp
                    {
                        SourceName = GetProp(re, "sourceName", ""),
                        TargetName = GetProp(re, "targetName", ""),
                        Type = type,
                        Strength = GetIntProp(re, "strength", 3),
                        Description = GetProp(re, "description", ""),
                        IsBidirectional = GetBoolProp(re, "isBidirectional", true)
                    });
                }
            }

            return (characters, relations);
        }

        /// <summary>
        /// Regex salvage for text the strict parser rejected. It isolates the characters array by
        /// finding the relations key after it, then treats every flat object with a non-empty name
        /// as a character. Nested braces inside an object prevent a match, and values are taken as
        /// raw text, so escape sequences stay undecoded.
        /// </summary>
        private (List<Character> characters, List<CharRelationTemp> relations) ParseCharacterJsonFallback(
            string json,
            Guid projectId)
        {
            var characters = new List<Character>();
            var relations = new List<CharRelationTemp>();
            var colors = new[] { "#6366F1", "#EC4899", "#10B981", "#F59E0B", "#EF4444", "#8B5CF6", "#06B6D4", "#84CC16" };

            var charactersBlock = Regex.Match(
                json,
                "\\\"characters\\\"\\s*:\\s*\\[(?<body>[\\s\\S]*?)\\]\\s*,\\s*\\\"relations\\\"",
                RegexOptions.Singleline);
            var charMatches = Regex.Matches(
                charactersBlock.Success ? charactersBlock.Groups["body"].Value : json,
                "\\{[^\\{\\}]*\\\"name\\\"\\s*:\\s*\\\"[^\\\"]+\\\"[^\\{\\}]*\\}",
                RegexOptions.Singleline);
            var colorIdx = 0;

            foreach (Match match in charMatches)
            {
                var block = match.Value;
                var name = ExtractField(block, "name");
                if (string.IsNullOrWhiteSpace(name)) continue;

                var roleStr = ExtractField(block, "role");
                var role = Enum.TryParse<CharacterRole>(roleStr, out var r) ? r : CharacterRole.Supporting;
                // The raw array body is split on commas and stripped of quotes, so a tag that
                // contains a comma becomes two tags.
                var personalityTags = ExtractArrayField(block, "personalityTags");

                var character = new Character
                {
                    ProjectId = projectId,
                    Name = name,
                    Role = role,
                    Gender = ExtractField(block, "gender"),
                    Age = int.TryParse(ExtractNumberField(block, "age"), out var age) ? age : 0,
                    Identity = ExtractField(block, "identity"),
                    Appearance = ExtractField(block, "appearance"),
                    Personality = ExtractField(block, "personality"),
                    MbtiType = ExtractField(block, "mbtiType"),
                    Background = ExtractField(block, "background"),
                    Motivation = ExtractField(block, "motivation"),
                    Goal = ExtractField(block, "goal"),
                    Abilities = ExtractField(block, "abilities"),
                    Arc = ExtractField(block, "arc"),
                    DialogueStyle = ExtractField(block, "dialogueStyle"),
                    Catchphrase = ExtractField(block, "catchphrase"),
                    Color = string.IsNullOrWhiteSpace(ExtractField(block, "color")) ? colors[colorIdx % colors.Length] : ExtractField(block, "color"),
                    PersonalityTags = string.IsNullOrWhiteSpace(personalityTags)
                        ? new List<string>()
                        : personalityTags.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(tag => tag.Trim().Trim('"'))
                            .Where(tag => !string.IsNullOrWhiteSpace(tag))
                            .ToList()
                };

                characters.Add(character);
                colorIdx++;
            }

            // The relations body runs to the first closing bracket. A relation object needs a
            // non-empty sourceName to match and is skipped when either endpoint is blank. Missing
            // strength defaults to 3 and direction to two-way, as in the strict parser.
            var relationsBlock = Regex.Match(
                json,
                "\\\"relations\\\"\\s*:\\s*\\[(?<body>[\\s\\S]*?)\\]\\s*\\}?",
                RegexOptions.Singleline);
            var relMatches = Regex.Matches(
                relationsBlock.Success ? relationsBlock.Groups["body"].Value : string.Empty,
                "\\{[^\\{\\}]*\\\"sourceName\\\"\\s*:\\s*\\\"[^\\\"]+\\\"[^\\{\\}]*\\}",
                RegexOptions.Singleline);

            foreach (Match match in relMatches)
            {
                var block = match.Value;
                var sourceName = ExtractField(block, "sourceName");
                var targetName = ExtractField(block, "targetName");
                var typeStr = ExtractField(block, "type");
                var type = Enum.TryParse<RelationshipType>(typeStr, out var t) ? t : RelationshipType.Other;

                if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(targetName)) continue;

                relations.Add(new CharRelationTemp
                {
                    SourceName = sourceName,
                    TargetName = targetName,
                    Type = type,
                    Strength = int.TryParse(ExtractNumberField(block, "strength"), out var strength) ? strength : 3,
                    Description = ExtractField(block, "description"),
                    IsBidirectional = bool.TryParse(ExtractBoolField(block, "isBidirectional"), out var bidirectional) ? bidirectional : true
                });
            }

            return (characters, relations);
        }

        /// <summary>
        /// Finds the first string value for the exact key; the closing quote in the pattern keeps
        /// personality from matching personalityTags. Escaped quotes inside a value are crossed by
        /// backtracking onto a backslash pair, and the value keeps its escapes as written.
        /// Non-string values give an empty string.
        /// </summary>
        private static string ExtractField(string jsonBlock, string fieldName)
        {
            var pattern = "\\\"" + fieldName + "\\\"\\s*:\\s*\\\"([^\\\"]*(?:\\\\.[^\\\"]*)*)\\\"";
            var match = Regex.Match(jsonBlock, pattern, RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Returns the text between the key's opening bracket and the first closing bracket,
        /// without parsing its items.
        /// </summary>
        private static string ExtractArrayField(string jsonBlock, string fieldName)
        {
            var pattern = "\\\"" + fieldName + "\\\"\\s*:\\s*\\[([^\\]]*)\\]";
            var match = Regex.Match(jsonBlock, pattern, RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Matches an optional minus sign and digits only, so 3.5 yields 3 and a quoted number
        /// yields nothing.
        /// </summary>
        private static string ExtractNumberField(string jsonBlock, string fieldName)
        {
            var pattern = "\\\"" + fieldName + "\\\"\\s*:\\s*(-?\\d+)";
            var match = Regex.Match(jsonBlock, pattern, RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Case-insensitive, so True is accepted too; bool.TryParse later also ignores case.
        /// </summary>
        private static string ExtractBoolField(string jsonBlock, string fieldName)
        {
            var pattern = "\\\"" + fieldName + "\\\"\\s*:\\s*(true|false)";
            var match = Regex.Match(jsonBlock, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Looks up a field of the flat object whose name, title or sourceName equals contextName
        /// exactly, trying string, then number, then boolean. If no such object matches or it lacks
        /// the field, the first occurrence of the key anywhere in the text is used, which may
        /// belong to another object.
        /// </summary>
        private static string ExtractJsonValue(string json, string contextName, string fieldName)
        {
            if (!string.IsNullOrWhiteSpace(contextName))
            {
                var escapedName = Regex.Escape(contextName);
                var pattern = "\\{[^{}]*\\\"(name|title|sourceName)\\\"\\s*:\\s*\\\"" + escapedName + "\\\"[^{}]*\\}";
                var objectMatch = Regex.Match(json, pattern, RegexOptions.Singleline);
                if (objectMatch.Success)
                {
                    var value = ExtractField(objectMatch.Value, fieldName);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }

                    var numberValue = ExtractNumberField(objectMatch.Value, fieldName);
                    if (!string.IsNullOrWhiteSpace(numberValue))
                    {
                        return numberValue;
                    }

                    var boolValue = ExtractBoolField(objectMatch.Value, fieldName);
                    if (!string.IsNullOrWhiteSpace(boolValue))
                    {
                        return boolValue;
                    }
                }
            }

            var fallback = ExtractField(json, fieldName);
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }

            var fallbackNumber = ExtractNumberField(json, fieldName);
            if (!string.IsNullOrWhiteSpace(fallbackNumber))
            {
                return fallbackNumber;
            }

            return ExtractBoolField(json, fieldName);
        }

        /// <summary>
        /// Same strict-then-regex strategy as for characters, on text repaired once by ExtractJson.
        /// </summary>
        private (List<PlotNode> nodes, List<Foreshadowing> foreshadowings, List<List<string>?> charNameRefs) ParsePlotJson(string json, Guid projectId)
        {
            var jsonStr = ExtractJson(json);

            try
            {
                return ParsePlotJsonStrict(jsonStr, projectId);
            }
            catch
            {
                return ParsePlotJsonFallback(jsonStr, projectId);
            }
        }

        /// <summary>
        /// Builds nodes, parallel raw name lists and foreshadowings. Order defaults to the node's
        /// position, chapters default to 1, and a missing resolution chapter stays null through the
        /// nullable GetIntProp overload. Type mismatches throw into the regex path.
        /// </summary>
        private (List<PlotNode> nodes, List<Foreshadowing> foreshadowings, List<List<string>?> charNameRefs) ParsePlotJsonStrict(
            string jsonStr,
            Guid projectId)
        {
            using var doc = JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;

            var nodes = new List<PlotNode>();
            var foreshadowings = new List<Foreshadowing>();
            var charNameRefs = new List<List<string>?>();

            if (root.TryGetProperty("plotNodes", out var plotNodes))
            {
                foreach (var pn in plotNodes.EnumerateArray())
                {
                    var typeStr = GetProp(pn, "type", "Scene");
                    var type = Enum.TryParse<PlotNodeType>(typeStr, out var pt) ? pt : PlotNodeType.Scene;

                    var node = new PlotNode
                    {
                        ProjectId = projectId,
                        Type = type,
                        Title = GetProp(pn, "title", "未命名节点"),
                        Summary = GetProp(pn, "summary", ""),
                        Order = GetIntProp(pn, "order", nodes.Count + 1),
                        StartChapter = GetIntProp(pn, "startChapter", 1),
                        EndChapter = GetIntProp(pn, "endChapter", 1),
                        SceneSetting = GetProp(pn, "sceneSetting", ""),
                        ConflictType = GetProp(pn, "conflictType", ""),
                        EmotionalTone = GetProp(pn, "emotionalTone", ""),
                        IsForeshadowing = GetBoolProp(pn, "isForeshadowing", false)
                    };

                    // 角色名引用（稍后映射到ID）
                    List<string>? names = null;
                    if (pn.TryGetProperty("involvedCharacterNames", out var namesEl))
                    {
                        names = namesEl.EnumerateArray().Select(n => n.GetString() ?? "").ToList();
                    }
                    // Added for every node, null included, so charNameRefs stays index-aligned
                    // with nodes.
                    charNameRefs.Add(names);

                    nodes.Add(node);
                }
            }

            if (root.TryGetProperty("foreshadowings", out var foreshadowingsEl))
            {
                foreach (var f in foreshadowingsEl.EnumerateArray())
                {
                    foreshadowings.Add(new Foreshadowing
                    {
                        ProjectId = projectId,
                        Content = GetProp(f, "content", ""),
                        SetInChapter = GetIntProp(f, "setInChapter", 1),
                        ExpectedResolutionChapter = GetIntProp(f, "expectedResolutionChapter", null)
                    });
                }
            }

            return (nodes, foreshadowings, charNameRefs);
        }

        /// <summary>
        /// Last-resort plot salvage: every quoted title becomes a node in order of appearance, and
        /// every quoted content becomes a foreshadowing set in chapter 1 with no resolution.
        /// Chapter ranges are fixed at 1 to 5 and no names are kept, so for targets above 5
        /// chapters NormalizePlotResponseForReview replaces this result.
        /// </summary>
        private (List<PlotNode> nodes, List<Foreshadowing> foreshadowings, List<List<string>?> charNameRefs) ParsePlotJsonFallback(
            string json,
            Guid projectId)
        {
            var nodes = new List<PlotNode>();
            var foreshadowings = new List<Foreshadowing>();
            var charNameRefs = new List<List<string>?>();

            var nodeMatches = Regex.Matches(json, "\\\"title\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
            var order = 1;
            foreach (Match match in nodeMatches)
            {
                var title = match.Groups[1].Value;
                // Other fields come from the object carrying this title, or from the first
                // occurrence of the key in the text when that object cannot be isolated.
                var typeStr = ExtractJsonValue(json, title, "type");
                var type = Enum.TryParse<PlotNodeType>(typeStr, out var parsedType) ? parsedType : PlotNodeType.Scene;

                var node = new PlotNode
                {
                    ProjectId = projectId,
                    Title = title,
                    Summary = ExtractJsonValue(json, title, "summary"),
                    Type = type,
                    Order = order++,
                    StartChapter = 1,
                    EndChapter = 5,
                    SceneSetting = ExtractJsonValue(json, title, "sceneSetting"),
                    ConflictType = ExtractJsonValue(json, title, "conflictType"),
                    EmotionalTone = ExtractJsonValue(json, title, "emotionalTone")
                };

                nodes.Add(node);
                charNameRefs.Add(null);
            }

            var foreshadowMatches = Regex.Matches(json, "\\\"content\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
            foreach (Match match in foreshadowMatches)
            {
                foreshadowings.Add(new Foreshadowing
                {
                    ProjectId = projectId,
                    Content = match.Groups[1].Value,
                    SetInChapter = 1,
                    ExpectedResolutionChapter = null
                });
            }

            return (nodes, foreshadowings, charNameRefs);
        }

        /// <summary>
        /// Strips code fences only when the text starts with one, then takes the greedy span from
        /// the first opening brace to the last closing brace and runs FixJson on it. Text without
        /// braces goes to FixJson whole.
        /// </summary>
        private static string ExtractJson(string text)
        {
            // 去除markdown代码块
            text = text.Trim();
            if (text.StartsWith("```"))
            {
                text = text.Replace("```json", "").Replace("```", "").Trim();
            }
            // 找第一个完整的 { ... } JSON对象（防止AI在JSON前/后输出解释文字）
            var m = Regex.Match(text, @"\{[\s\S]*\}");
            if (m.Success) text = m.Value;
            // 修复常见 JSON 错误：尾随逗号、注释等
            return FixJson(text);
        }

        /// <summary>
        /// Single pass that tracks whether it is inside a double-quoted string, honoring backslash
        /// escapes only inside strings. Outside strings it drops // comments up to the line break
        /// and drops a comma whose next non-whitespace character is } or ]. It also turns a single
        /// quote into a double quote. Example: {"a":1, } becomes {"a":1 }.
        /// </summary>
        private static string FixJson(string json)
        {
            // 用字符级解析器，确保字符串值内部（含中文引号）不受影响
            var sb = new StringBuilder(json.Length);
            bool inString = false;
            bool escape = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (escape)
                {
                    sb.Append(c);
                    escape = false;
                    continue;
                }

                // 只在字符串内部处理转义符（JSON本身的转义）
                if (c == '\\' && inString)
                {
                    sb.Append(c);
                    escape = true;
                    continue;
                }

                // Only the ASCII double quote toggles string state, so other quote characters
                // inside values leave it unchanged.
                if (c == '"')
                {
                    inString = !inString;
                    sb.Append(c);
                    continue;
                }

                if (!inString)
                {
                    // 跳过 // 注释（可能是AI误输出的）
                    if (c == '/' && i + 1 < json.Length && json[i + 1] == '/')
                    {
                        while (i < json.Length && json[i] != '\n') i++;
                        // A comment at the very end leaves no line break; otherwise the newline is
                        // written, and the loop's own increment moves past it.
                        if (i >= json.Length) continue;
                        sb.Append('\n');
                        continue;
                    }

                    // 尾随逗号修复：下一個非空白字符是 } 或 ]
                    if (c == ',')
                    {
                        int j = i + 1;
                        while (j < json.Length && char.IsWhiteSpace(json[j])) j++;
                        if (j < json.Length && (json[j] == '}' || json[j] == ']'))
                            continue; // 跳过尾随逗号
                    }

                    // 修复非标准引号
                    if (c == '\'') { sb.Append('"'); continue; }
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// A JSON null gives the default; a number or other non-string makes GetString throw, which
        /// aborts strict parsing.
        /// </summary>
        private static string GetProp(JsonElement el, string name, string def)
        {
            return el.TryGetProperty(name, out var v) ? (v.GetString() ?? def) : def;
        }

        /// <summary>
        /// Chosen when the default is an int; a non-number value makes TryGetInt32 throw instead of
        /// returning the default.
        /// </summary>
        private static int GetIntProp(JsonElement el, string name, int def)
        {
            return el.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : def;
        }

        /// <summary>
        /// Chosen when the default is null, which lets a missing resolution chapter stay unset.
        /// </summary>
        private static int? GetIntProp(JsonElement el, string name, int? def)
        {
            return el.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : def;
        }

        /// <summary>
        /// Accepts JSON booleans and strings bool.TryParse understands; null or unparseable strings
        /// give the default, while a number makes GetString throw.
        /// </summary>
        private static bool GetBoolProp(JsonElement el, string name, bool def)
        {
            if (!el.TryGetProperty(name, out var v))
            {
                return def;
            }

            if (v.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (v.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            var raw = v.GetString();
            return bool.TryParse(raw, out var parsed) ? parsed : def;
        }

        /// <summary>
        /// Relation held by character names, because Ids exist only after the characters are saved;
        /// GenerateCharactersAsync resolves the names to Ids.
        /// </summary>
        private class CharRelationTemp
        {
            public RelationshipType Type { get; set; }
            public int Strength { get; set; }
            public bool IsBidirectional { get; set; }
            public string SourceName { get; set; } = "";
            public string TargetName { get; set; } = "";
            public string Description { get; set; } = "";
        }
    }
}
