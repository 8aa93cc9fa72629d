/*
 * The settings dialog: a form bound to a SettingsViewModel filled from the settings. OK closes it
 * with DialogResult true, Cancel with false; applying the values is the caller's work.
 */
using System.Windows;
using ClaudeWatch.App.ViewModels;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.App.Views;

/// <summary>設定画面。</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        ViewModel = new SettingsViewModel(settings);
        DataContext = ViewModel;
    }

    public SettingsViewModel ViewModel { get; }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
