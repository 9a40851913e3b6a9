/*
 * Code-behind for the style page; it only loads its markup.
 */
using System.Windows.Controls;

namespace NovelistAI.App.Views
{
    public partial class StyleView : UserControl
    {
        public StyleView() => InitializeComponent();
    }
}
