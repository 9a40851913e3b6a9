/*
 * Code-behind for the licence page; it only loads its markup.
 */
using System.Windows.Controls;

namespace NovelistAI.App.Views;

public partial class ActivationView : UserControl
{
    public ActivationView() => InitializeComponent();
}
