using System.Windows;
using BranoLin.ViewModels;

namespace BranoLin.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(SystemSettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    /// <summary>
    /// The button's SaveCommand runs after this handler, so closing here still saves.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) => Close();
}
