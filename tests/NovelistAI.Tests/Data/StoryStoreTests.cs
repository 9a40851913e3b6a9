/*
 * The stores behind a project's story: characters with their relations, plot nodes with
 * foreshadowings, and world views, each against the rows of one stored project.
 */
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Models.Plot;
using NovelistAI.Core.Models.World;
using NovelistAI.Data.Repositories;

namespace NovelistAI.Tests.Data;

public class StoryStoreTests(TestDb db) : IClassFixture<TestDb>
{
    private async Task<Guid> NewProjectAsync() =>
        (await new ProjectRepository(db.Cs).CreateProjectAsync(new NovelProject())).Id;

    [Fact]
    public async Task Characters_and_relations_round_trip_and_go_together()
    {
        var repo = new CharacterRepository(db.Cs);
        var projectId = await NewProjectAsync();
        var hero = new Character
        {
            ProjectId = projectId, Name = "林远", Role = CharacterRole.Supporting, Gender = "男", Age = 19,
            Identity = "镖师", Appearance = "瘦", Personality = "沉稳", MbtiType = "ISTJ",
            PersonalityTags = ["冷静", "护短"], Background = "孤儿", Motivation = "复仇", Goal = "查案",
            Abilities = "刀法", Arc = "成长", DialogueStyle = "简短", Catchphrase = "走。", Color = "#112233",
        };
        var rival = new Character { ProjectId = projectId, Name = "沈青", Role = CharacterRole.Protagonist };
        await repo.CreateCharacterAsync(hero);
        await repo.CreateCharacterAsync(rival);
        var rel = new CharacterRelation
        {
            ProjectId = projectId, SourceCharacterId = hero.Id, TargetCharacterId = rival.Id,
            Type = RelationshipType.Rivalry, Strength = 7, Description = "宿敌", IsBidirectional = true,
            IsFlashback = true, RevealedInChapter = 12,
        };
        var keep = new CharacterRelation { ProjectId = projectId, SourceCharacterId = rival.Id, TargetCharacterId = Guid.NewGuid() };
        await repo.CreateRelationAsync(rel);
        await repo.CreateRelationAsync(keep);

        TestDb.AssertSame(hero, await repo.GetCharacterAsync(hero.Id));
        Assert.Equal([rival.Id, hero.Id], (await repo.GetProjectCharactersAsync(projectId)).Select(c => c.Id));
        TestDb.AssertSame(rel, (await repo.GetProjectRelationsAsync(projectId)).Single(r => r.Id == rel.Id));

        hero.Name = "林远山"; hero.PersonalityTags = [];
        await repo.UpdateCharacterAsync(hero);
        TestDb.AssertSame(hero, await repo.GetCharacterAsync(hero.Id));

        await repo.DeleteCharacterAsync(hero.Id);
        Assert.Null(await repo.GetCharacterAsync(hero.Id));
        Assert.Equal([keep.Id], (await repo.GetProjectRelationsAsync(projectId)).Select(r => r.Id));
        await repo.DeleteRelationAsync(keep.Id);
        Assert.Empty(await repo.GetProjectRelationsAsync(projectId));
    }

    [Fact]
    public async Task Plot_nodes_and_foreshadowings_round_trip()
    {
        var repo = new PlotRepository(db.Cs);
        var projectId = await NewProjectAsync();
        var act = new PlotNode { ProjectId = projectId, Type = PlotNodeType.Act, Order = 1 };
        var scene = new PlotNode
        {
            ProjectId = projectId, ParentId = act.Id, Type = PlotNodeType.Scene, Title = "夜袭",
            Summary = "概要", Order = 0, StartChapter = 3, EndChapter = 4, TargetWordCount = 6000,
            InvolvedCharacters = [Guid.NewGuid(), Guid.NewGuid()], SceneSetting = "客栈", ConflictType = "外部",
            EmotionalTone = "紧张", IsForeshadowing = true, ForeshadowingResolvedById = Guid.NewGuid(),
        };
        await repo.CreatePlotNodeAsync(act);
        await repo.CreatePlotNodeAsync(scene);

        TestDb.AssertSame(scene, await repo.GetPlotNodeAsync(scene.Id));
        Assert.Equal([scene.Id, act.Id], (await repo.GetProjectPlotNodesAsync(projectId)).Select(n => n.Id));
        Assert.Equal([scene.Id], (await repo.GetChildNodesAsync(act.Id)).Select(n => n.Id));

        scene.Title = "夜袭（改）"; scene.InvolvedCharacters = []; scene.IsResolved = true;
        await repo.UpdatePlotNodeAsync(scene);
        TestDb.AssertSame(scene, await repo.GetPlotNodeAsync(scene.Id));
        await repo.DeletePlotNodeAsync(scene.Id);
        Assert.Null(await repo.GetPlotNodeAsync(scene.Id));

        var late = new Foreshadowing { ProjectId = projectId, Content = "玉佩", SetInChapter = 5, ExpectedResolutionChapter = 40 };
        var early = new Foreshadowing { ProjectId = projectId, Content = "旧信", SetInChapter = 2 };
        await repo.CreateForeshadowingAsync(late);
        await repo.CreateForeshadowingAsync(early);
        late.IsResolved = true; late.ResolvedInChapter = 38; late.IsAbandoned = true;
        await repo.UpdateForeshadowingAsync(late);
        var all = await repo.GetProjectForeshadowingsAsync(projectId);
        Assert.Equal([early.Id, late.Id], all.Select(f => f.Id));
        TestDb.AssertSame(late, all[1]);
    }

    [Fact]
    public async Task World_view_round_trips_by_id_and_by_project()
    {
        var repo = new WorldViewRepository(db.Cs);
        var w = new WorldView
        {
            ProjectId = await NewProjectAsync(), Name = "九州", Description = "d", Geography = "g", History = "h",
            PowerSystem = "p", Culture = "c", Religion = "r", Economy = "e", Politics = "po", Technology = "t", Calendar = "ca",
        };
        await repo.CreateWorldViewAsync(w);
        TestDb.AssertSame(w, await repo.GetWorldViewAsync(w.Id));

        w.Name = "新九州"; w.Calendar = "";
        await repo.UpdateWorldViewAsync(w);
        TestDb.AssertSame(w, await repo.GetProjectWorldViewAsync(w.ProjectId));

        await repo.DeleteWorldViewAsync(w.Id);
        Assert.Null(await repo.GetWorldViewAsync(w.Id));
    }
}
