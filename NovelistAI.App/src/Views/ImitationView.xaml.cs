/*
 * Code-behind for the style imitation page; it only loads its markup.
 */
using System.Windows.Controls;

namespace NovelistAI.App.Views;

public partial class ImitationView : UserControl
{
    public ImitationView() => InitializeComponent();
}
