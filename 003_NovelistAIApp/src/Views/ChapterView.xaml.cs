/*
 * Code-behind for the chapters page; it only loads its markup.
 */
using System.Windows.Controls;

namespace NovelistAI.App.Views;

public partial class ChapterView : UserControl
{
    public ChapterView() => InitializeComponent();
}
