using System.Windows;

namespace TalneVio.App;

/// <summary>A yes/no question in Polish; ShowDialog returns true only for "Tak".</summary>
internal sealed partial class PolishConfirmationWindow : Window
{
    public PolishConfirmationWindow(Window owner, string title, string message)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;
        // A TextBlock keeps the message's line breaks, so paragraphs separated by "\n\n" stay apart.
        MessageText.Text = message;
    }

    // "Nie" is the cancel button, which closes the dialog with false by itself.
    private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
