using System.Windows;

namespace PerfectAudioshots.Feedback;

/// <summary>
/// Asks a name for a saved recording. Cancel, Esc or closing the window keep the current name.
/// </summary>
public partial class NameWindow : Window
{
    readonly Func<string, string?> _rename;

    /// <param name="name">The current name, shown selected.</param>
    /// <param name="detail">A line about the recording: length and format.</param>
    /// <param name="rename">Renames the recording; returns null on success or a message to show.</param>
    public NameWindow(string name, string detail, Func<string, string?> rename)
    {
        InitializeComponent();
        _rename = rename;
        NameBox.Text = name;
        DetailText.Text = detail;
        Loaded += (_, _) =>
        {
            Activate();
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>Also runs on Enter. A failed rename keeps the window open with its message.</summary>
    void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_rename(NameBox.Text) is not { } error)
        {
            Close();
            return;
        }
        ErrorText.Text = error;
        ErrorText.Visibility = Visibility.Visible;
        NameBox.Focus();
    }

    /// <summary>Also runs on Esc: a window shown without ShowDialog is not closed by IsCancel alone.</summary>
    void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
