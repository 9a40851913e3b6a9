/*
 * Code-behind for the AI settings page; it only loads its markup.
 */
using System.Windows.Controls;

namespace NovelistAI.App.Views;

public partial class AISettingsView : UserControl
{
    public AISettingsView() => InitializeComponent();
}
