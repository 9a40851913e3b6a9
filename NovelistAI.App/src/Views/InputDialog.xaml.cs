/*
 * A small modal text input: a title, a prompt and a default text. OK closes it with
 * DialogResult true and InputText holding what was typed.
 */
using System.Windows;

namespace NovelistAI.App.Views;

public partial class InputDialog : Window
{
    public string InputText => InputBox.Text;

    public InputDialog(string title, string prompt, string defaultText)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultText;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
