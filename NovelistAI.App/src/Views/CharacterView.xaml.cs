/*
 * Code-behind for the characters page; it only loads its markup.
 */
using System.Windows.Controls;

namespace NovelistAI.App.Views;

public partial class CharacterView : UserControl
{
    public CharacterView() => InitializeComponent();
}
