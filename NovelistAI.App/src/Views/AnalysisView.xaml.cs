/*
 * Code-behind for the book analysis page; it only loads its markup.
 */
using System.Windows.Controls;

namespace NovelistAI.App.Views;

public partial class AnalysisView : UserControl
{
    public AnalysisView() => InitializeComponent();
}
