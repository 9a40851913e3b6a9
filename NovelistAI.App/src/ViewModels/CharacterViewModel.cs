/*
 * Loads the current project's characters and relationships through the character service and
 * exposes them as bindable collections. The add, delete and save commands call that service before
 * they update the local lists. Each command first checks that a project or a selection exists. AI
 * generation gets its service from a fresh scope and forwards progress text to the status line. It
 * then reloads both lists so they show what was generated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.Core;
using NovelistAI.Core.Enums;
using NovelistAI.Core.Models.Characters;
using NovelistAI.Core.Services;

namespace NovelistAI.App.ViewModels;

public partial class CharacterViewModel : ObservableObject
{
    private readonly ICharacterService _charService;
    private readonly IServiceProvider _services;
    private Guid? _projectId;
    /// <summary>
    /// Setting the id starts a reload of both lists, and the setter does not wait for that reload
    /// to finish.
    /// </summary>
    public Guid? ProjectId { get => _projectId; set { _projectId = value; LoadAsync(); } }

    [ObservableProperty] private ObservableCollection<Character> _characters = new();
    [ObservableProperty] private ObservableCollection<CharacterRelation> _relations = new();
    /// <summary>
    /// Changing the selection also raises a change for HasSelectedCharacter, so bindings on that
    /// flag refresh with it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelectedCharacter))]
    private Character? _selectedCharacter;
    public bool HasSelectedCharacter => SelectedCharacter != null;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelectedRelation))]
    private CharacterRelation? _selectedRelation;
    public bool HasSelectedRelation => SelectedRelation != null;
    [ObservableProperty] private bool _isGenerating;
    [ObservableProperty] private string _generateStatus = string.Empty;

    /// <summary>
    /// A new list is built from EnumDisplay on every read.
    /// </summary>
    public List<KeyValuePair<CharacterRole, string>> CharacterRoles =>
        EnumDisplay.GetItems<CharacterRole>(EnumDisplay.CharacterRoleNames);
    public List<KeyValuePair<RelationshipType, string>> RelationshipTypes =>
        EnumDisplay.GetItems<RelationshipType>(EnumDisplay.RelationshipTypeNames);

    public CharacterViewModel(ICharacterService charService, IServiceProvider services)
    {
        _charService = charService;
        _services = services;
    }

    [RelayCommand]
    public async Task Load() => await LoadAsync();

    private async Task LoadAsync()
    {
        // With no project, the existing lists are emptied in place and the service is never
        // called.
        if (!ProjectId.HasValue) { Characters.Clear(); Relations.Clear(); return; }
        try
        {
            var chars = await _charService.GetProjectCharactersAsync(ProjectId.Value);
            // The whole collections are replaced rather than refilled, so the generated property
            // setters raise change notifications. The status then reports the counts, for example
            // five characters and two relations.
            Characters = new ObservableCollection<Character>(chars);
            var rels = await _charService.GetProjectRelationsAsync(ProjectId.Value);
            Relations = new ObservableCollection<CharacterRelation>(rels);
            GenerateStatus = $"已加载 {chars.Count} 个角色，{rels.Count} 条关系。";
        }
        catch (Exception ex) { GenerateStatus = "加载数据失败：" + ex.Message; }
    }

    [RelayCommand]
    private async Task AddCharacter()
    {
        if (!ProjectId.HasValue) return;
        var c = new Character { ProjectId = ProjectId.Value, Name = "新角色", Role = CharacterRole.Supporting, Color = "#6366F1" };
        await _charService.CreateCharacterAsync(c);
        // The character is added to the list only after the service call returns, so a failing
        // create leaves the list unchanged.
        Characters.Add(c);
        SelectedCharacter = c;
    }

    [RelayCommand]
    private async Task DeleteCharacter()
    {
        if (SelectedCharacter == null) return;
        await _charService.DeleteCharacterAsync(SelectedCharacter.Id);
        Characters.Remove(SelectedCharacter);
        SelectedCharacter = null;
    }

    [RelayCommand]
    private async Task SaveCharacter()
    {
        if (SelectedCharacter == null) return;
        await _charService.UpdateCharacterAsync(SelectedCharacter);
    }

    [RelayCommand]
    private async Task AddRelation()
    {
        // At least two characters are needed. The new relation always links the first and second
        // entries of the list, is bidirectional and has strength 3.
        if (!ProjectId.HasValue || Characters.Count < 2) return;
        var r = new CharacterRelation
        {
            ProjectId = ProjectId.Value,
            SourceCharacterId = Characters[0].Id,
            TargetCharacterId = Characters[1].Id,
            Type = RelationshipType.Ally,
            Strength = 3,
            IsBidirectional = true
        };
        await _charService.CreateRelationAsync(r);
        Relations.Add(r);
        SelectedRelation = r;
    }

    [RelayCommand]
    private async Task DeleteRelation()
    {
        if (SelectedRelation == null) return;
        await _charService.DeleteRelationAsync(SelectedRelation.Id);
        Relations.Remove(SelectedRelation);
        SelectedRelation = null;
    }

    [RelayCommand]
    private async Task AIGenerate()
    {
        if (!ProjectId.HasValue) return;
        // The finally block clears the busy flag whether generation succeeds or throws.
        IsGenerating = true;
        GenerateStatus = "AI正在生成人物图谱...";
        try
        {
            // The scope is disposed when the method leaves this block, so the AI service and
            // anything it resolved live only for this one generation.
            using var scope = _services.CreateScope();
            var ai = scope.ServiceProvider.GetRequiredService<IAIOutlineService>();
            // Each progress message is set through the application dispatcher, so the bound status
            // changes on the UI thread.
            ai.ProgressChanged += msg => System.Windows.Application.Current.Dispatcher.Invoke(() => GenerateStatus = msg);
            await ai.GenerateCharactersAsync(ProjectId.Value);
            // Reloading pulls in what the generation stored. The completion message then replaces
            // the load summary.
            await LoadAsync();
            GenerateStatus = "人物图谱生成完成！";
        }
        catch (Exception ex) { GenerateStatus = "生成失败：" + ex.Message; }
        finally { IsGenerating = false; }
    }
}
