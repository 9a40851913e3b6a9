/*
 * Holds one task's engine route for the routing screen. Only the engine Id is stored, and the
 * engine object shown in the dropdown is looked up from DropdownEngines, where an entry with a
 * Guid.Empty Id stands for the task being turned off. Changing SelectedEngineId raises a change
 * for SelectedEngineObject, so the dropdown follows the Id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NovelistAI.Core.Models.AI;
using NovelistAI.Core.Models.Style;
using NovelistAI.Core.Services;
using System.Linq;

namespace NovelistAI.App.ViewModels;

public partial class TaskRouteItem : ObservableObject
{
    public string DisplayName { get; set; } = string.Empty;
    public string TaskType { get; set; } = string.Empty;
    public bool CanDisable { get; set; } = true;

    public ObservableCollection<AIEngineConfig> DropdownEngines { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedEngineObject))]
    private Guid? _selectedEngineId;

    partial void OnSelectedEngineIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(SelectedEngineObject));
    }

    public AIEngineConfig SelectedEngineObject
    {
        // A null Id maps to the Guid.Empty entry, or to null if the list has no such entry.
        get => SelectedEngineId.HasValue 
            ? DropdownEngines.FirstOrDefault(c => c.Id == SelectedEngineId.Value) 
            : DropdownEngines.FirstOrDefault(c => c.Id == Guid.Empty);
        
        set
        {
            // With CanDisable false and engines [off, A, B], picking off sets the Id to A's.
            if (value == null || value.Id == Guid.Empty)
            {
                // If selection is cleared, and we cannot disable, default to the first real engine
                SelectedEngineId = CanDisable ? null : DropdownEngines.FirstOrDefault(c => c.Id != Guid.Empty)?.Id;
            }
            else
            {
                SelectedEngineId = value.Id;
            }
            OnPropertyChanged();
        }
    }
}
