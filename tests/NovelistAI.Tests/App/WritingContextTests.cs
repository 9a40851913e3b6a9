/*
 * ContextMemoryManager as the program's container builds it: the sections BuildContextAsync makes
 * from a project's chapters, characters, plot and foreshadowings, and the chapter memory that
 * UpdateMemoryAsync fills, RetrieveRelevantAsync ranks and ResetMemory drops.
 */
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class WritingContextTests
{
    [Fact]
    public async Task Context_has_every_section_in_order_from_the_stored_project()
    {
        using var app = new TestApp();
        var id = (await app.Get<IProjectService>().CreateProjectAsync(
            new NovelProject { Title = "雾港", Description = "港口悬疑", TargetChapterCount = 3, WordsPerChapter = 900 })).Id;
        var characters = app.Get<ICharacterService>();
        var lin = await characters.CreateCharacterAsync(new Character
            { ProjectId = id, Name = "林舟", Role = CharacterRole.Protagonist, Identity = "船工", Personality = "寡言", Motivation = "找回父亲" });
        var zhou = await characters.CreateCharacterAsync(new Character { ProjectId = id, Name = "老周", Role = CharacterRole.Minor, Identity = "守灯人" });
        await characters.CreateRelationAsync(new CharacterRelation
            { ProjectId = id, SourceCharacterId = lin.Id, TargetCharacterId = zhou.Id, Type = RelationshipType.Friendship, Description = "旧识" });
        var plot = app.Get<IPlotService>();
        // The act spans chapters 2 to 3, so it is in range for the chapter being built.
        await plot.CreatePlotNodeAsync(new PlotNode { ProjectId = id, Type = PlotNodeType.Act, Title = "暗潮", Summary = "灯塔熄灭", StartChapter = 2, EndChapter = 3 });
        await plot.CreateForeshadowingAsync(new Foreshadowing { ProjectId = id, Content = "父亲留下的铜钥匙", SetInChapter = 1 });
        // The resolved foreshadowing must be left out of the context, as checked below.
        await plot.CreateForeshadowingAsync(new Foreshadowing { ProjectId = id, Content = "灯塔的旧照片", IsResolved = true });
        var chapters = app.Get<IChapterService>();
        const string synopsis1 = "林舟在码头捡到父亲留下的铜钥匙，藏进了外套口袋。";
        const string content2 = "老周告诉林舟灯塔今晚不亮。两人在雨里站了很久。";
        await chapters.CreateChapterAsync(new Chapter { ProjectId = id, Order = 1, Title = "第一章 雨夜", Content = "雨下了一夜。", Synopsis = synopsis1 });
        await chapters.CreateChapterAsync(new Chapter { ProjectId = id, Order = 2, Title = "第二章 灯塔", Content = content2 });
        var memory = app.Get<IContextMemoryManager>();
        // Only chapter 1 goes into chapter memory, so the related-history section can list chapter
        // 1 alone.
        await memory.UpdateMemoryAsync(id, 1, "雨下了一夜。", synopsis1);

        // With chapters 1 and 2 stored and chapter 3 requested, every section has content,
        // including recent memory and story progress.
        var context = await memory.BuildContextAsync(id, 3);

        string[] sections = ["--- 全局记忆 ---", "--- 近期记忆 ---", "--- 硬事实账本", "--- 人物状态 ---", "--- 待回收伏笔 ---", "--- 故事进度 ---", "--- 相关历史记忆 ---"];
        var at = sections.Select(s => context.IndexOf(s, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, at);
        // An index of -1 marks a missing header, and equality with the sorted indexes requires the
        // headers to appear in the listed order.
        Assert.Equal(at.Order(), at);
        // Each part runs from its header to the next header, or to the end for the last one. Line
        // endings are normalised so the expected texts can use "\n" on any platform.
        string Part(int k) => context[at[k]..(k + 1 < at.Count ? at[k + 1] : context.Length)].Replace(Environment.NewLine, "\n");
        // Chapter 2 has no synopsis, so its content stands in for it. Its hard-facts line keeps
        // only the first sentence, up to the first 。.
        string[][] expected =
        [
            ["小说：《雾港》", "  - 林舟（船工）：寡言\n情节大纲：\n  [暗潮] 灯塔熄灭"],
            [$"第1章《第一章 雨夜》：{synopsis1}\n第2章《第二章 灯塔》：{content2}", "上一章全文（第2章《第二章 灯塔》）：\n" + content2],
            [$"- 第1章：{synopsis1}\n- 第2章：老周告诉林舟灯塔今晚不亮。\n"],
            ["- 林舟：船工，找回父亲\n人物关系：\n  - 林舟 ←Friendship→ 老周：旧识"],
            ["- 父亲留下的铜钥匙\n\n"],
            ["当前正在写第3章，已完成2章。", $"  第1章：{synopsis1}\n  第2章【转折】：{content2}"],
            [$"- 第1章：{synopsis1}\n\n"],
        ];
        for (var k = 0; k < sections.Length; k++)
            foreach (var text in expected[k])
                Assert.Contains(text, Part(k));
        // The minor character is never listed in the name（identity） form; only the protagonist is.
        Assert.DoesNotContain("老周（", context);
        Assert.DoesNotContain("灯塔的旧照片", context);

        // For chapter 1 there are no earlier chapters, so the recent memory and progress sections
        // are left out.
        var first = await memory.BuildContextAsync(id, 1);
        Assert.DoesNotContain("近期记忆", first);
        Assert.DoesNotContain("故事进度", first);
    }

    [Fact]
    public async Task Relevant_memory_ranks_by_shared_four_grams_and_reset_drops_it()
    {
        using var app = new TestApp();
        var memory = app.Get<IContextMemoryManager>();
        var id = Guid.NewGuid();
        await memory.UpdateMemoryAsync(id, 1, "正文", "玉佩失踪，老周去了码头。");
        await memory.UpdateMemoryAsync(id, 2, "正文", "灯塔熄灭。");
        // Chapter 3's synopsis is a single space, so its 408-character content stands in. It is
        // cut to 400 characters plus "...", which is 8 leading characters and 392 rain characters.
        await memory.UpdateMemoryAsync(id, 3, "玉佩失踪了，老周" + new string('雨', 400), " ");

        // The query's four-grams are 玉佩失踪 and 佩失踪了. Chapter 3 shares both and chapter 1 only the
        // first, so chapter 3 ranks first, and chapter 2, which shares neither, is dropped.
        Assert.Equal($"第3章：玉佩失踪了，老周{new string('雨', 392)}...\n第1章：玉佩失踪，老周去了码头。",
            await memory.RetrieveRelevantAsync(id, "玉佩失踪了"));
        // A limit of 1 keeps only the top-ranked chapter.
        Assert.StartsWith("第3章：", await memory.RetrieveRelevantAsync(id, "玉佩失踪了", 1));
        // A query shorter than four characters still returns both chapters that contain it, with
        // chapter 1 first.
        Assert.Equal("第1章：玉佩失踪，老周去了码头。\n第3章：玉佩失踪了，老周" + new string('雨', 392) + "...",
            await memory.RetrieveRelevantAsync(id, "老周"));
        // With no overlap at all, the result is an empty string, not null.
        Assert.Equal("", await memory.RetrieveRelevantAsync(id, "风暴将至的夜"));

        // After ResetMemory, even the best-matching query finds nothing for this project.
        memory.ResetMemory(id);
        Assert.Equal("", await memory.RetrieveRelevantAsync(id, "玉佩失踪了"));
    }
}
