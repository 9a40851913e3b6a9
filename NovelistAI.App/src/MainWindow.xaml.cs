/*
 * The main window; its DataContext is MainViewModel, set by App at start.
 */
using System.Windows;

namespace NovelistAI.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
