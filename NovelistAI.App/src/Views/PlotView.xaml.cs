/*
 * Hosts the plot view and scrolls its detail pane by mouse wheel.
 */
namespace NovelistAI.App.Views;

public partial class PlotView : System.Windows.Controls.UserControl
{
    public PlotView()
    {
        InitializeComponent();
    }

    private void PlotDetailScroller_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is System.Windows.Controls.ScrollViewer sv)
        {
            // Scrolls by the wheel Delta and marks the event handled, so inner controls do not
            // consume it.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
