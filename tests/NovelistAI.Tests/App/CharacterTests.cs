/*
 * Job 5 (characters page) and job 6 (AI character design), through the program's own container.
 */
using NovelistAI.App.ViewModels;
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

        await page.AddCharacterCommand.ExecuteAsync(null);
        await page.AddCharacterCommand.ExecuteAsync(null);
        page.SelectedCharacter!.Name = "沈青";
        page.SelectedCharacter.Arc = "由疑到信";
        await page.SaveCharacterCommand.ExecuteAsync(null);
        await page.AddRelationCommand.ExecuteAsync(null);

        await page.LoadCommand.ExecuteAsync(null);
        Assert.Equal(["新角色", "沈青"], page.Characters.Select(c => c.Name).Order());
        Assert.Equal("由疑到信", page.Characters.Single(c => c.Name == "沈青").Arc);
        var rel = Assert.Single(page.Relations);
        Assert.Equal(page.Characters.Select(c => c.Id).Order(), new[] { rel.SourceCharacterId, rel.TargetCharacterId }.Order());
        Assert.Equal("已加载 2 个角色，1 条关系。", page.GenerateStatus);

        page.SelectedRelation = rel;
        await page.DeleteRelationCommand.ExecuteAsync(null);
        page.SelectedCharacter = page.Characters.Single(c => c.Name == "沈青");
        await page.DeleteCharacterCommand.ExecuteAsync(null);
        Assert.Null(page.SelectedCharacter);

        var store = app.Get<ICharacterService>();
        Assert.Equal(["新角色"], (await store.GetProjectCharactersAsync(projectId)).Select(c => c.Name));
        Assert.Empty(await store.GetProjectRelationsAsync(projectId));
    }
}
