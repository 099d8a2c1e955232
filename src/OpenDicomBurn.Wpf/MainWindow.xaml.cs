using System.Windows;
using System.Windows.Controls;
using OpenDicomBurn.Wpf.ViewModels;

namespace OpenDicomBurn.Wpf;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private MainViewModel ViewModel => (MainViewModel)DataContext;

    private void Support_Click(object sender, RoutedEventArgs e) => new SupportWindow { Owner = this }.ShowDialog();

    /// <summary>TreeView.SelectedItem cannot be bound, so the selection is handed to the Library panel here.</summary>
    private void LibraryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) =>
        ViewModel.Library.Selected = e.NewValue;

    /// <summary>PasswordBox.Password cannot be bound, so the typed password is handed to the selected node here.</summary>
    private void ClientCertPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel.Nodes.Selected is { } node)
        {
            node.ClientCertPasswordInput = ((PasswordBox)sender).Password;
        }
    }
}
