/*
 * Code-behind for the chapters page: it loads its markup and marks the chapter unsaved when the
 * author edits its title, content or synopsis.
 */
using System.Windows;
using System.Windows.Controls;
using NovelistAI.App.ViewModels;

namespace NovelistAI.App.Views;

public partial class ChapterView : UserControl
{
    public ChapterView() => InitializeComponent();

    /// <summary>Text the view model sets while the box has no keyboard focus (a new selection, a delete) is no edit.</summary>
    private void OnEdited(object sender, TextChangedEventArgs e)
    {
        if (((UIElement)sender).IsKeyboardFocusWithin && DataContext is ChapterViewModel vm)
            vm.MarkModifiedCommand.Execute(null);
    }
}
