/*
 * Builds the main window's layout in code and routes its menu clicks to wizard, dialog and browser
 * methods. InitializeComponent makes a two-row grid, with an auto-height title bar above a
 * star-height content host, and wraps it in a Viewbox that becomes the window's content. Nested
 * state classes carry the values gathered by the create, open and scheduler wizards.
 */
using System.Windows;
using System.Windows.Controls;

namespace LockBox;

public partial class MainWindow : Window
{
    /// <summary>
    /// The _contentLoaded guard makes a repeat call return early, so handlers are not subscribed
    /// twice. The right-docked controls are added exit, tray, then language, which puts exit
    /// rightmost. The subtitle, added last, fills the space that remains.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;

        ResponsiveLayoutSurface = new Grid();
        ResponsiveLayoutSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ResponsiveLayoutSurface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var titleBar = new Border();
        titleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

        var titleBarPanel = new DockPanel();

        SubtitleTextBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        LanguageComboBox = new ComboBox();
        LanguageComboBox.SelectionChanged += LanguageComboBox_SelectionChanged;

        TrayButton = new Button();
        TrayButton.Click += TrayButton_Click;

        ExitButton = new Button();
        ExitButton.Click += ExitButton_Click;

        DockPanel.SetDock(ExitButton, Dock.Right);
        DockPanel.SetDock(TrayButton, Dock.Right);
        DockPanel.SetDock(LanguageComboBox, Dock.Right);
        titleBarPanel.Children.Add(ExitButton);
        titleBarPanel.Children.Add(TrayButton);
        titleBarPanel.Children.Add(LanguageComboBox);
        titleBarPanel.Children.Add(SubtitleTextBlock);

        titleBar.Child = titleBarPanel;
        Grid.SetRow(titleBar, 0);
        ResponsiveLayoutSurface.Children.Add(titleBar);

        ContentHost = new ContentControl();
        Grid.SetRow(ContentHost, 1);
        ResponsiveLayoutSurface.Children.Add(ContentHost);

        ResponsiveLayoutViewbox = new Viewbox { Child = ResponsiveLayoutSurface };
        Content = ResponsiveLayoutViewbox;
    }

    /// <summary>
    /// Only the exception's message is shown, as a warning box owned by this window.
    /// </summary>
    private void ShowError(Exception ex)
    {
        MessageBox.Show(this, ex.Message, "LockBox", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OnCreateSetupClick(object sender, RoutedEventArgs e) => ShowCreateSetup();
    private void OnOpenSetupClick(object sender, RoutedEventArgs e) => ShowOpenSetup();
    /// <summary>
    /// ShowDialog blocks this handler until the browser window closes.
    /// </summary>
    private void OnContainerBrowserClick(object sender, RoutedEventArgs e) => new ContainerBrowserWindow(this).ShowDialog();
    private void OnSchedulerWizardClick(object sender, RoutedEventArgs e) => StartSchedulerWizard();
    private void OnAboutClick(object sender, RoutedEventArgs e) => ShowAboutDialog();
    private void OnInstalledSettingsClick(object sender, RoutedEventArgs e) => ShowInstalledSettingsDialog();

    private void OnVerifyOnlyClick(object sender, RoutedEventArgs e)
    {
        // The flag is set before ShowOpenSetup runs so that call can read it, and nothing in this
        // handler clears it.
        _verifyOnly = true;
        ShowOpenSetup();
    }

    private sealed class CreateWizardState
    {
        public string SourceFolderPath { get; set; } = "";
        public Guid KeySetId { get; set; } = Guid.Empty;
        public bool UseRandomLayerKeys { get; set; }
        public string OutputContainerPath { get; set; } = "";
        public string MasterPassword { get; set; } = "";
        public int LayerCount { get; set; } = 1;
        public bool CompressionEnabled { get; set; }
        public decimal PaddingValue { get; set; }
        public SizeUnit PaddingUnit { get; set; } = SizeUnit.MB;
        public bool SplitEnabled { get; set; }
        /// <summary>
        /// The split part size defaults to 2 GB.
        /// </summary>
        public decimal SplitPartSizeValue { get; set; } = 2;
        public SizeUnit SplitPartSizeUnit { get; set; } = SizeUnit.GB;
        public bool DestructionPasswordEnabled { get; set; }
        public string DestructionPassword { get; set; } = "";
        public bool DeleteSourceFolderAfterSuccess { get; set; }
        public bool VerifyAfterCreate { get; set; }
        /// <summary>
        /// Layers is get-only, so callers change the list in place and never replace it.
        /// </summary>
        public List<LayerInput> Layers { get; } = [];
    }

    private sealed class OpenWizardState
    {
        public string ContainerPath { get; set; } = "";
        public string OutputFolderPath { get; set; } = "";
        public string MasterPassword { get; set; } = "";
        public ContainerMetadata? Metadata { get; set; }
        public List<string> Keys { get; set; } = [];
        public List<string> KeyFiles { get; set; } = [];
        public bool KeysLoadedFromArchive { get; set; }
    }

    private sealed class SchedulerWizardState
    {
        public string Name { get; set; } = "";
        public ContainerScheduleFrequency Frequency { get; set; } = ContainerScheduleFrequency.Daily;
        /// <summary>
        /// StartAt is computed once, for Daily, when the object is created, and setting Frequency
        /// later does not recompute it.
        /// </summary>
        public DateTimeOffset StartAt { get; set; } = ContainerSchedulerService.SuggestedStartAt(ContainerScheduleFrequency.Daily);
        public bool DeleteSourceContentsAfterSuccess { get; set; }
    }

    private sealed record ScheduleFrequencyChoice(ContainerScheduleFrequency Frequency, string Label);

    private sealed class LayerInput
    {
        /// <summary>
        /// This default reads index 0, so CryptoProfiles.All must be non-empty whenever a
        /// LayerInput is constructed.
        /// </summary>
        public string AlgorithmId { get; set; } = CryptoProfiles.All[0].Id;
        public string Key { get; set; } = "";
    }
    private void OnImportTasksClick(object sender, RoutedEventArgs e) => ImportScheduledTasks();
}
