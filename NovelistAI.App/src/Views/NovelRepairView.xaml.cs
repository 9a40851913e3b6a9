/*
 * Code-behind for the repair view; it only loads its XAML.
 */
namespace NovelistAI.App.Views;

public partial class NovelRepairView : System.Windows.Controls.UserControl
{
    public NovelRepairView()
    {
        InitializeComponent();
    }
}
