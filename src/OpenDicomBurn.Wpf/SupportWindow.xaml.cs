/*
 * Support dialog code-behind that opens clicked hyperlinks through the shell and closes on
 * request.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;

namespace OpenDicomBurn.Wpf;

public partial class SupportWindow : Window
{
    public SupportWindow()
    {
        InitializeComponent();
    }

    private void LinkedInLink_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a Hyperlink with a non-null NavigateUri.
        if (sender is Hyperlink { NavigateUri: { } uri })
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
