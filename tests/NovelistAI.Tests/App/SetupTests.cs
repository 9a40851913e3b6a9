/*
 * Job 4 (imitation/continuation project setup) and job 15 (style from a JSON file).
 * MainViewModel.SetupImitationStyleAsync takes the NewProject dialog, a WPF window, so each test
 * makes its calls in its order on the program's services, and reaches MainViewModel's own private
 * steps that open no window (the reference copy, the contexts, the style clone, the character
 * extraction) by reflection.
 */
using System.Reflection;
using System.Text.Json;
using NovelistAI.App.ViewModels;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;

namespace NovelistAI.Tests.App;

public class SetupTests
{
    /// <summary>
    /// A private MainViewModel method is found by name and invoked; null is the target for static
    /// methods, and any exception it throws comes back wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(object? target, string method, params object[] args) =>
        typeof(MainViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(target, args);

    [Fact]
    public async Task Continuation_setup_from_a_reference_file_saves_memory_style_characters_and_relation()
    {
        using var app = new TestApp();
        await app.UseStandInAsync();
        var projects = app.Get<IProjectService>();
        var analysis = app.Get<IBookAnalysisService>();
        var people = app.Get<ICharacterService>();
        // A unique name per run keeps parallel runs from sharing the file.
        var file = Path.Combine(Path.GetTempPath(), $"ref-{Guid.NewGuid():N}.txt");
        // The repeated block gives four named speakers, with the first two talking to each other
        // on adjacent lines.
        var body = string.Concat(Enumerable.Repeat("张三笑道：“雨停了，船也该开了。”\n李四叹道：“再等一等，灯还没灭。”\n沈青说道：“潮要涨了。”\n林晚问道：“船呢？”\n渡口的风把旧旗吹得噼啪作响。\n\n", 4));
        await File.WriteAllTextAsync(file, "第一章 渡口\n\n" + body);
        var project = await projects.CreateProjectAsync(new NovelProject { Title = "渡口", Mode = CreationMode.Continuation });
        try
        {
            // SetupImitationStyleAsync's reference-file branch, in its order.
            var content = await File.ReadAllTextAsync(file);
            // The source is copied into storage, and the stored path replaces the original one.
            project.ReferenceSourcePath = await (Task<string?>)Call(null, "StoreReferenceSourceAsync", project.Id, file)!;
            project.ContinuationContext = (string)Call(null, "BuildContinuationContext", content)!;
            project.ReferenceMemoryReady = true;
            await projects.UpdateProjectAsync(project);
            // This method needs a MainViewModel instance, so it is called on the one from the
            // container.
            await (Task)Call(app.Get<MainViewModel>(), "ExtractCharactersFromReferenceAsync", project, file)!;
            var settings = await analysis.GenerateStyleSettingsFromAnalysisAsync(await analysis.AnalyzeBookAsync(content));
            settings.ProjectId = project.Id;
            settings.IsPreset = false;
            await app.Get<IStyleService>().CreateStyleAsync(settings);
            // The project is saved a second time after the style is created, in the same order the
            // setup branch uses.
            await projects.UpdateProjectAsync(project);

            var stored = (await projects.GetProjectAsync(project.Id))!;
            Assert.True(stored.ReferenceMemoryReady);
            Assert.Contains(body, stored.ContinuationContext);
            // The stored copy must hold exactly what was read from the original file.
            Assert.Equal(content, await File.ReadAllTextAsync(stored.ReferenceSourcePath!));
            Assert.NotNull(await app.Get<IStyleService>().GetProjectStyleAsync(project.Id));
            var cast = (await people.GetProjectCharactersAsync(project.Id)).ToDictionary(c => c.Id, c => c.Name);
            // Names are sorted, so the check does not depend on the order of extraction.
            Assert.Equal(["张三", "李四", "林晚", "沈青"], cast.Values.Order());
            // The relation may point either way between the two speakers, so the endpoints are
            // sorted before comparing.
            Assert.Contains(await people.GetProjectRelationsAsync(project.Id), r =>
                new[] { cast[r.SourceCharacterId], cast[r.TargetCharacterId] }.Order().SequenceEqual(["张三", "李四"]));
        }
        finally
        {
            File.Delete(file);
            // The copy is stored in a directory of its own, which is deleted with everything in
            // it.
            if (project.ReferenceSourcePath is { } copy) Directory.Delete(Path.GetDirectoryName(copy)!, true);
        }
    }

    [Fact]
    public async Task Style_saved_from_an_analysis_as_json_becomes_the_imitation_project_style()
    {
        using var app = new TestApp();
        var analysis = app.Get<IBookAnalysisService>();
        var styles = app.Get<IStyleService>();
        var projects = app.Get<IProjectService>();
        var saved = await analysis.GenerateStyleSettingsFromAnalysisAsync(await analysis.AnalyzeBookAsync("“走吧。”他说。\n\n雨落在长街上。"));
        var path = Path.Combine(Path.GetTempPath(), $"style-{Guid.NewGuid():N}.json");
        try
        {
            // As AnalysisViewModel.SaveStyle writes it behind its save dialog.
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
            var project = await projects.CreateProjectAsync(new NovelProject { Title = "雨巷", Mode = CreationMode.Imitation });

            // SetupImitationStyleAsync's style-JSON branch.
            var imported = await app.Get<IStyleImitationService>().GenerateStyleFromFileAsync(path);
            // The project's own style is a clone whose name is built from the project title and
            // mode.
            var settings = (StyleSettings)Call(null, "CloneStyleForProject", imported, project.Id, project.Title, project.Mode)!;
            project.StylePresetId = imported.Id;
            settings.ProjectId = project.Id;
            settings.IsPreset = false;
            await styles.CreateStyleAsync(settings);
            await projects.UpdateProjectAsync(project);

            Assert.NotEqual(saved.Id, imported.Id);
            Assert.Contains(await styles.GetPresetsAsync(), p => p.Id == imported.Id && p.Name == saved.Name);
            var own = await styles.GetProjectStyleAsync(project.Id);
            Assert.Equal(("雨巷-仿写风格-待分析作品", false), (own!.Name, own.IsPreset));
            // Each style section is compared as serialized JSON, which checks its contents rather
            // than object identity.
            foreach (var part in new Func<StyleSettings, object>[] { s => s.Language, s => s.Narrative, s => s.Dialogue, s => s.Sentence, s => s.Emotion, s => s.Theme, s => s.Audience })
                Assert.Equal(JsonSerializer.Serialize(part(saved)), JsonSerializer.Serialize(part(own)));
            Assert.Equal(imported.Id, (await projects.GetProjectAsync(project.Id))!.StylePresetId);
        }
        finally { File.Delete(path); }
    }
}
