/*
 * Job 5 (characters page) and job 6 (AI character design), through the program's own container.
 */
using NovelistAI.AI.Management;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class CharacterTests
{
    [Fact]
    public async Task Characters_page_adds_saves_relates_and_deletes()
    {
        using var app = new TestApp();
        var projectId = (await app.Get<IProjectService>().CreateProjectAsync(new NovelProject { Title = "雾港" })).Id;
        var page = app.Get<CharacterViewModel>();
        page.ProjectId = projectId;

        // Two characters are added; the second stays selected and is renamed, while the first
        // keeps the default name "新角色".
        await page.AddCharacterCommand.ExecuteAsync(null);
        await page.AddCharacterCommand.ExecuteAsync(null);
        page.SelectedCharacter!.Name = "沈青";
        page.SelectedCharacter.Arc = "由疑到信";
        await page.SaveCharacterCommand.ExecuteAsync(null);
        // Adding a relation with two characters present links them, and the check after the reload
        // expects the two ids as source and target in either order.
        await page.AddRelationCommand.ExecuteAsync(null);

        // Reloading reads back from the store, so the assertions check what was saved and not only
        // the in-memory list.
        await page.LoadCommand.ExecuteAsync(null);
        Assert.Equivalent(new[] { "新角色", "沈青" }, page.Characters.Select(c => c.Name).ToArray());
        Assert.Equal("由疑到信", page.Characters.Single(c => c.Name == "沈青").Arc);
        var rel = Assert.Single(page.Relations);
        Assert.Equal(page.Characters.Select(c => c.Id).Order(), new[] { rel.SourceCharacterId, rel.TargetCharacterId }.Order());
        Assert.Equal("已加载 2 个角色，1 条关系。", page.GenerateStatus);

        page.SelectedRelation = rel;
        await page.DeleteRelationCommand.ExecuteAsync(null);
        page.SelectedCharacter = page.Characters.Single(c => c.Name == "沈青");
        // Deleting the selected character clears the selection; the store then keeps only the
        // unnamed character and no relations.
        await page.DeleteCharacterCommand.ExecuteAsync(null);
        Assert.Null(page.SelectedCharacter);

        var store = app.Get<ICharacterService>();
        Assert.Equal(["新角色"], (await store.GetProjectCharactersAsync(projectId)).Select(c => c.Name));
        Assert.Empty(await store.GetProjectRelationsAsync(projectId));
    }

    [Fact]
    public async Task AI_character_design_saves_the_cast_the_length_asks_for_with_relations_from_the_reply()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        // A Short book with three target chapters; the test expects a cast of five for this
        // length.
        var project = await app.Get<IProjectService>().CreateProjectAsync(new NovelProject
        {
            Title = "雾港灯塔", Description = "守夜人在灯塔下找到一本旧账册，牵出旧码头的走私旧案。",
            Genre = NovelGenre.Mystery, Length = NovelLength.Short, TargetChapterCount = 3, WordsPerChapter = 900,
        });
        var ai = app.Get<IAIOutlineService>();
        var progress = new List<string>();
        // Every progress message is collected so that the review step and the final summary can be
        // checked.
        ai.ProgressChanged += progress.Add;

        await ai.GenerateCharactersAsync(project.Id);

        var store = app.Get<ICharacterService>();
        var cast = await store.GetProjectCharactersAsync(project.Id);
        var relations = await store.GetProjectRelationsAsync(project.Id);
        // Five distinct names are required, and none may start with the three names listed below.
        Assert.Equal(5, cast.Select(c => c.Name).Distinct().Count());
        Assert.DoesNotContain(cast, c => c.Name.StartsWith("沈临潮") || c.Name.StartsWith("陆沉珂") || c.Name.StartsWith("许照晚"));
        Assert.True(relations.Count >= 2);
        Assert.All(relations, r => Assert.Contains(cast, c => c.Id == r.SourceCharacterId));
        Assert.All(relations, r => Assert.Contains(cast, c => c.Id == r.TargetCharacterId));
        // The review must report a pass made by the model, not one decided by local rules.
        Assert.Contains(progress, m => m.StartsWith("人物设定审查：") && m.Contains("通过") && !m.Contains("本地规则"));
        // The final message must give the cast count and the number of relations actually stored.
        Assert.Equal($"人物生成完成！共 5 个角色，{relations.Count} 条关系。", progress[^1]);
    }

    [Fact]
    public async Task A_disabled_route_cancels_character_and_plot_generation_before_any_call()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var project = await app.Get<IProjectService>().CreateProjectAsync(new NovelProject { Title = "雾港灯塔" });
        var manager = app.Get<AIEngineManager>();
        // Routes are disabled by their task key strings, and each generation must stop before any
        // model call.
        manager.DisableRouting("character_design");
        manager.DisableRouting("plot_structure");
        var ai = app.Get<IAIOutlineService>();
        var progress = new List<string>();
        ai.ProgressChanged += progress.Add;

        await ai.GenerateCharactersAsync(project.Id);
        await ai.GeneratePlotAsync(project.Id);

        // Exactly two messages, one for each disabled route, and nothing is stored for either job.
        Assert.Collection(progress,
            m => Assert.StartsWith("人物设计路由已设为不启用", m),
            m => Assert.StartsWith("情节架构路由已设为不启用", m));
        Assert.Empty(await app.Get<ICharacterService>().GetProjectCharactersAsync(project.Id));
        Assert.Empty(await app.Get<IPlotService>().GetProjectPlotNodesAsync(project.Id));
    }

    [Fact]
    public async Task A_review_below_the_pass_mark_sends_its_notes_into_a_second_design()
    {
        using var app = new TestApp();
        var project = await app.Get<IProjectService>().CreateProjectAsync(new NovelProject
        {
            Title = "雾港灯塔", Description = "守夜人在灯塔下找到一本旧账册。", Length = NovelLength.Short, TargetChapterCount = 3,
        });
        // Counts review calls so that only the first review gets the scripted answer.
        var reviews = 0;
        // The first request whose system prompt contains "总编辑" gets a review with score 70 and
        // passed set to true; every other request gets null from the script.
        var model = await ScriptedStandIn.InstallAsync(app, (system, _) => system.Contains("总编辑") && reviews++ == 0
            ? """{"score": 70, "passed": true, "issues": ["反派动机空泛"], "revisionInstructions": "让反派的动机落到旧码头的利益上"}"""
            : null);
        var ai = app.Get<IAIOutlineService>();
        var progress = new List<string>();
        ai.ProgressChanged += progress.Add;

        await ai.GenerateCharactersAsync(project.Id);

        // The progress reports 70 as not passed even though the reply said passed true, so the
        // score, not the flag, decides.
        Assert.Contains("人物设定审查：70分，未通过。反派动机空泛", progress);
        Assert.Contains(progress, m => m.StartsWith("人物设定复审：") && m.Contains("通过") && !m.Contains("未通过"));
        // The failed review must lead to a second design call, and the second design prompt must
        // carry the review's revision instructions.
        var designs = model.Prompts.Where(p => p.System.Contains("角色设计师")).ToList();
        Assert.Equal(2, designs.Count);
        Assert.Contains("让反派的动机落到旧码头的利益上", designs[1].User);
        // After the second design five characters are stored.
        Assert.Equal(5, (await app.Get<ICharacterService>().GetProjectCharactersAsync(project.Id)).Count);
    }
}
