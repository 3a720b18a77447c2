using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using App.Startup;
using LockBox.Licensing;

namespace LockBox;

public partial class MainWindow
{
    private enum ViewKind { Welcome, CreateSetup, CreateLayer, CreateSummary, CreateWarning, OpenSetup, OpenKey, OpenReady, SchedulerSetup }

    private Grid ResponsiveLayoutSurface;
    private Viewbox ResponsiveLayoutViewbox;
    private TextBlock SubtitleTextBlock;
    private ComboBox LanguageComboBox;
    private Button TrayButton;
    private Button ExitButton;
    private ContentControl ContentHost;
    private bool _contentLoaded;

    private CreateWizardState _create = new();
    private OpenWizardState _open = new();
    private SchedulerWizardState _schedulerWizard = new();
    // One scheduler for the window's life; its tasks keep running while the window sits in the tray.
    private readonly ContainerSchedulerService _scheduler = new();
    private bool _verifyOnly;
    private bool _isSchedulerWizard;
    private ViewKind _currentView;
    private int _currentCreateLayerIndex;
    private int _currentOpenKeyIndex;

    public MainWindow(AppStartupCommand command)
    {
        InitializeComponent();
        Localization.Initialize();
        Title = "LockBox";
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var size = WindowSizeCalculator.CalculateWindowSize(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        Width = size.Width;
        Height = size.Height;
        // The surface keeps the design size and the viewbox scales it down to the window.
        ResponsiveLayoutSurface.Width = WindowSizeCalculator.DesignWidth;
        ResponsiveLayoutSurface.Height = WindowSizeCalculator.DesignHeight;
        LanguageComboBox.ItemsSource = Localization.Languages;
        LanguageComboBox.SelectedItem = Localization.Languages.FirstOrDefault(language => language.Code == Localization.CurrentLanguageCode);
        Localization.LanguageChanged += OnLanguageChanged;
        _scheduler.TaskChanged += (_, _) => Dispatcher.InvokeAsync(() => { if (_currentView == ViewKind.Welcome) ShowWelcome(); });
        ApplyChromeTexts();

        if (OperationRecoveryService.HasInterruptedOperations())
        {
            _ = Task.Run(OperationRecoveryService.RecoverInterruptedOperations);
            MessageBox.Show(Localization.Translate("InterruptedOperationMessage"), Localization.Translate("InterruptedOperationTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        switch (command.Kind)
        {
            case AppStartupCommandKind.OpenContainer:
                _open.ContainerPath = command.Path;
                ShowOpenSetup();
                break;
            case AppStartupCommandKind.CreateFromFolder:
                _create.SourceFolderPath = command.Path;
                ShowCreateSetup();
                break;
            case AppStartupCommandKind.QuickCreateFromFolder:
                // Quick create fills the folder and a container beside it, so only the password is
                // left to enter before the layer pages.
                var folder = Path.TrimEndingDirectorySeparator(command.Path);
                _create.SourceFolderPath = folder;
                _create.OutputContainerPath = folder + ".lbx";
                ShowCreateSetup();
                break;
            default:
                ShowWelcome();
                break;
        }
    }

    private void ShowWelcome()
    {
        _currentView = ViewKind.Welcome;
        // Leaving for the welcome page ends verify-only and scheduler mode, so the next wizard
        // starts plain.
        _verifyOnly = false;
        _isSchedulerWizard = false;
        var body = new StackPanel();
        var actions = new WrapPanel();
        void AddAction(string key, string id, RoutedEventHandler handler)
        {
            var button = WithAutomationId(SecondaryButton(Localization.Translate(key)), id);
            button.MinWidth = 240;
            button.Margin = new Thickness(0, 0, 12, 12);
            button.Click += handler;
            actions.Children.Add(button);
        }
        AddAction("CreateContainerButton", "WelcomeCreateButton", OnCreateSetupClick);
        AddAction("OpenTitle", "WelcomeOpenButton", OnOpenSetupClick);
        AddAction("VerifyContainerButton", "WelcomeVerifyButton", OnVerifyOnlyClick);
        AddAction("ContainerBrowserButton", "WelcomeBrowserButton", OnContainerBrowserClick);
        AddAction("SchedulerButton", "WelcomeSchedulerButton", OnSchedulerWizardClick);
        AddAction("ImportTasksButton", "WelcomeImportTasksButton", OnImportTasksClick);
        AddAction("InstalledSettingsButton", "WelcomeInstalledSettingsButton", OnInstalledSettingsClick);
        AddAction("AboutButton", "WelcomeAboutButton", OnAboutClick);
        body.Children.Add(actions);

        body.Children.Add(new TextBlock { Text = Localization.Translate("ScheduledTasksTitle"), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 8) });
        var tasks = _scheduler.Tasks;
        if (tasks.Count == 0)
        {
            body.Children.Add(SmallText(Localization.Translate("NoScheduledTasks")));
        }
        foreach (var task in tasks)
        {
            var text = Localization.Translate("TaskSummary", task.Name, Localization.Translate(ContainerSchedulerService.FrequencyLocalizationKey(task.Frequency)), Localization.Translate("TaskState" + task.State));
            if (task.NextRunAt is { } next) text += Environment.NewLine + Localization.Translate("TaskNextRun", next.ToString("g", CultureInfo.CurrentCulture));
            if (!string.IsNullOrEmpty(task.LastError)) text += Environment.NewLine + task.LastError;
            var remove = WithAutomationId(SecondaryButton(Localization.Translate("RemoveTaskButton")), "WelcomeRemoveTaskButton");
            remove.Click += (_, _) =>
            {
                if (!_scheduler.RemoveTask(task.Id)) ShowError(new InvalidOperationException(Localization.Translate("TaskRunningCannotRemove")));
                ShowWelcome();
            };
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(SmallText(text));
            body.Children.Add(row);
        }
        if (tasks.Count > 0)
        {
            var export = WithAutomationId(SecondaryButton(Localization.Translate("ExportTasksButton")), "WelcomeExportTasksButton");
            export.HorizontalAlignment = HorizontalAlignment.Left;
            export.Click += (_, _) => ExportScheduledTasks();
            body.Children.Add(export);
        }

        ContentHost.Content = Page("LockBox", Localization.Translate("WelcomeSubtitle"), body, Footer());
    }

    private void ShowCreateSetup()
    {
        _currentView = ViewKind.CreateSetup;
        var policy = LicenseCache.Current.Policy;
        var edition = LicenseEditionLabels.EditionName(LicenseCache.Current.Edition);
        var sourceBox = WithAutomationId(new TextBox { Text = _create.SourceFolderPath }, "CreateSourceFolderTextBox");
        var outputBox = WithAutomationId(new TextBox { Text = _create.OutputContainerPath }, "CreateOutputContainerTextBox");
        var masterBox = WithAutomationId(new PasswordBox { Password = _create.MasterPassword }, "CreateMasterPasswordBox");
        AttachSecretInputRules(masterBox);
        // The licence caps the layer list; the service checks the count again on create.
        var maxLayers = Math.Min(LockBoxContainerService.MaxLayerCount, policy.MaxEncryptionLayers);
        var layerCountBox = WithAutomationId(new ComboBox { ItemsSource = Enumerable.Range(1, maxLayers).ToList(), SelectedItem = Math.Min(_create.LayerCount, maxLayers), MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Left }, "CreateLayerCountComboBox");
        var randomKeysBox = WithAutomationId(new CheckBox { Content = Localization.Translate("RandomKeysOption"), IsChecked = _create.UseRandomLayerKeys }, "CreateRandomKeysCheckBox");
        var compressionBox = WithAutomationId(new CheckBox { Content = Localization.Translate("CompressionOption"), IsChecked = _create.CompressionEnabled, IsEnabled = policy.AllowsCompression }, "CreateCompressionCheckBox");
        var paddingBox = WithAutomationId(new TextBox { Text = _create.PaddingValue.ToString(CultureInfo.CurrentCulture), IsEnabled = policy.AllowsCryptoPadding, MinWidth = 120 }, "CreatePaddingTextBox");
        var paddingUnitBox = UnitBox(_create.PaddingUnit, policy.AllowsCryptoPadding);
        var splitBox = WithAutomationId(new CheckBox { Content = Localization.Translate("SplitOption"), IsChecked = _create.SplitEnabled, IsEnabled = policy.AllowsContainerSplitting }, "CreateSplitCheckBox");
        var splitSizeBox = WithAutomationId(new TextBox { Text = _create.SplitPartSizeValue.ToString(CultureInfo.CurrentCulture), IsEnabled = policy.AllowsContainerSplitting, MinWidth = 120 }, "CreateSplitSizeTextBox");
        var splitUnitBox = UnitBox(_create.SplitPartSizeUnit, policy.AllowsContainerSplitting);
        var destructionBox = WithAutomationId(new CheckBox { Content = Localization.Translate("DestructionPasswordOption"), IsChecked = _create.DestructionPasswordEnabled, IsEnabled = policy.AllowsContainerDestruction }, "CreateDestructionCheckBox");
        var destructionPasswordBox = WithAutomationId(new PasswordBox { Password = _create.DestructionPassword, IsEnabled = policy.AllowsContainerDestruction }, "CreateDestructionPasswordBox");
        AttachSecretInputRules(destructionPasswordBox);

        var body = new StackPanel();
        AddField(body, Localization.Translate("SourceFolderLabel"), PathRow(sourceBox, Localization.Translate("BrowseButton"), BrowseOutput));
        AddField(body, Localization.Translate("ContainerFileLabel"), PathRow(outputBox, Localization.Translate("BrowseButton"), BrowseNewContainer));
        AddField(body, Localization.Translate("MasterPasswordLabel"), masterBox);
        AddField(body, Localization.Translate("LayerCountLabel"), layerCountBox);
        if (maxLayers < LockBoxContainerService.MaxLayerCount) body.Children.Add(LicenseNotice(Localization.Translate("LicenseRestrictionLayerCount", maxLayers, edition)));
        AddField(body, Localization.Translate("OptionsLabel"), randomKeysBox);
        body.Children.Add(compressionBox);
        if (!policy.AllowsCompression) body.Children.Add(LicenseNotice(Localization.Translate("LicenseRestrictionCompression", edition)));
        AddField(body, Localization.Translate("PaddingLabel"), SizeRow(paddingBox, paddingUnitBox));
        if (!policy.AllowsCryptoPadding) body.Children.Add(LicenseNotice(Localization.Translate("LicenseRestrictionPadding", edition)));
        body.Children.Add(splitBox);
        AddField(body, Localization.Translate("SplitPartSizeLabel"), SizeRow(splitSizeBox, splitUnitBox));
        if (!policy.AllowsContainerSplitting) body.Children.Add(LicenseNotice(Localization.Translate("LicenseRestrictionContainerSplit", edition)));
        body.Children.Add(destructionBox);
        AddField(body, Localization.Translate("DestructionPasswordLabel"), destructionPasswordBox);
        if (!policy.AllowsContainerDestruction) body.Children.Add(LicenseNotice(Localization.Translate("LicenseRestrictionContainerDestruction", edition)));

        var back = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "CreateSetupBackButton");
        back.Click += (_, _) => { if (_isSchedulerWizard) ShowSchedulerSetup(); else ShowWelcome(); };
        var next = WithAutomationId(PrimaryButton(Localization.Translate("NextButton")), "CreateSetupNextButton");
        next.Click += (_, _) =>
        {
            try
            {
                var random = randomKeysBox.IsChecked == true;
                var destruction = destructionBox.IsEnabled && destructionBox.IsChecked == true;
                LockBoxContainerService.ValidateFolderForCreate(sourceBox.Text.Trim());
                if (string.IsNullOrWhiteSpace(outputBox.Text)) throw new InvalidOperationException(Localization.Translate("ServiceChooseContainerPath"));
                if (string.IsNullOrEmpty(masterBox.Password)) throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));
                ValidateSecret(Localization.Translate("MasterPasswordLabel"), masterBox.Password);
                if (random && _isSchedulerWizard) throw new InvalidOperationException(Localization.Translate("KeyModeNoScheduler"));
                if (random && destruction) throw new InvalidOperationException(Localization.Translate("KeyModeNoDestruction"));
                if (destruction)
                {
                    ValidateSecret(Localization.Translate("DestructionPasswordLabel"), destructionPasswordBox.Password);
                    if (destructionPasswordBox.Password == masterBox.Password) throw new InvalidOperationException(Localization.Translate("ErrorDestructionPasswordMatchesMaster"));
                }

                // Switching key mode drops the layer keys, and generated keys get a new key set.
                if (random != _create.UseRandomLayerKeys)
                {
                    foreach (var layer in _create.Layers) layer.Key = "";
                    _create.KeySetId = random ? Guid.NewGuid() : Guid.Empty;
                }
                _create.UseRandomLayerKeys = random;
                _create.SourceFolderPath = sourceBox.Text.Trim();
                _create.OutputContainerPath = outputBox.Text.Trim();
                _create.MasterPassword = masterBox.Password;
                _create.LayerCount = (int)layerCountBox.SelectedItem;
                _create.CompressionEnabled = compressionBox.IsEnabled && compressionBox.IsChecked == true;
                _create.PaddingValue = paddingBox.IsEnabled ? ReadSize(paddingBox) : 0;
                _create.PaddingUnit = ReadUnit(paddingUnitBox);
                _create.SplitEnabled = splitBox.IsEnabled && splitBox.IsChecked == true;
                _create.SplitPartSizeValue = ReadSize(splitSizeBox);
                _create.SplitPartSizeUnit = ReadUnit(splitUnitBox);
                _create.DestructionPasswordEnabled = destruction;
                _create.DestructionPassword = destructionPasswordBox.Password;
                EnsureCreateLayerCount();
                ShowCreateLayer(0);
            }
            catch (Exception ex) { ShowError(ex); }
        };

        ContentHost.Content = Page(Localization.Translate("CreateContainerButton"), Localization.Translate("CreateSetupSubtitle"), body, Footer(back, next));
    }

    private void ShowOpenKeyFile(int index)
    {
        _currentView = ViewKind.OpenKey;
        _currentOpenKeyIndex = index;
        var layers = _open.Metadata.Layers.OrderBy(h => h.Index).ToList();
        var layer = layers[index];
        var fileBox = WithAutomationId(new TextBox { Text = _open.KeyFiles[layer.Index - 1] }, "OpenLayerKeyFileTextBox");

        var body = new StackPanel();
        AddField(body, Localization.Translate("OpenKeyIterationLabel", layer.Index), ReadOnlyText(CryptoProfiles.GetById(layer.AlgorithmId).DisplayName));
        AddField(body, Localization.Translate("KeyFileLabel"), PathRow(fileBox, Localization.Translate("BrowseButton"), BrowseKeyFile));

        var back = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "OpenKeyFileBackButton");
        back.Click += (_, _) =>
        {
            _open.KeyFiles[layer.Index - 1] = fileBox.Text.Trim();
            if (index == 0) ShowOpenSetup(); else ShowOpenKey(index - 1);
        };
        var next = WithAutomationId(PrimaryButton(index == layers.Count - 1 ? Localization.Translate("SummaryButton") : Localization.Translate("NextButton")), "OpenKeyFileNextButton");
        next.Click += (_, _) =>
        {
            try
            {
                var path = fileBox.Text.Trim();
                if (path.Length == 0) throw new InvalidOperationException(Localization.Translate("ErrorChooseKeyFile", layer.Index));
                _open.Keys[layer.Index - 1] = KeyArchiveService.LoadKeyFile(path, _open.Metadata, layer.Index);
                _open.KeyFiles[layer.Index - 1] = path;
                _open.KeysLoadedFromArchive = true;
                if (index == layers.Count - 1) ShowOpenReady(); else ShowOpenKey(index + 1);
            }
            catch (Exception ex) { ShowError(ex); }
        };

        ContentHost.Content = Page(Localization.Translate("OpenKeyTitle", index + 1, layers.Count), Localization.Translate("OpenKeyFileSubtitle"), body, Footer(back, next));
    }

    private void StartSchedulerWizard()
    {
        _schedulerWizard = new SchedulerWizardState();
        _isSchedulerWizard = true;
        ShowSchedulerSetup();
    }

    private void ShowSchedulerSetup()
    {
        _currentView = ViewKind.SchedulerSetup;
        var choices = Enum.GetValues<ContainerScheduleFrequency>()
            .Select(frequency => new ScheduleFrequencyChoice(frequency, Localization.Translate(ContainerSchedulerService.FrequencyLocalizationKey(frequency))))
            .ToList();
        var nameBox = WithAutomationId(new TextBox { Text = _schedulerWizard.Name }, "SchedulerNameTextBox");
        var frequencyBox = WithAutomationId(new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(ScheduleFrequencyChoice.Label), SelectedItem = choices.First(choice => choice.Frequency == _schedulerWizard.Frequency), MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left }, "SchedulerFrequencyComboBox");
        var startBox = WithAutomationId(new TextBox { Text = _schedulerWizard.StartAt.ToString("g", CultureInfo.CurrentCulture) }, "SchedulerStartTextBox");
        // A new frequency sets the start time again to the one suggested for it.
        frequencyBox.SelectionChanged += (_, _) =>
            startBox.Text = ContainerSchedulerService.SuggestedStartAt(((ScheduleFrequencyChoice)frequencyBox.SelectedItem).Frequency).ToString("g", CultureInfo.CurrentCulture);
        var deleteBox = WithAutomationId(new CheckBox { Content = Localization.Translate("SchedulerDeleteSourceContentsOption"), IsChecked = _schedulerWizard.DeleteSourceContentsAfterSuccess, Margin = new Thickness(0, 12, 0, 0) }, "SchedulerDeleteSourceCheckBox");

        var body = new StackPanel();
        AddField(body, Localization.Translate("SchedulerNameLabel"), nameBox);
        AddField(body, Localization.Translate("SchedulerFrequencyLabel"), frequencyBox);
        AddField(body, Localization.Translate("SchedulerStartLabel"), startBox);
        body.Children.Add(deleteBox);
        body.Children.Add(SmallText(Localization.Translate("SchedulerKeepAppOpen")));

        var back = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "SchedulerSetupBackButton");
        back.Click += (_, _) => ShowWelcome();
        var next = WithAutomationId(PrimaryButton(Localization.Translate("NextButton")), "SchedulerSetupNextButton");
        next.Click += (_, _) =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(nameBox.Text)) throw new InvalidOperationException(Localization.Translate("ErrorEnterTaskName"));
                if (!DateTimeOffset.TryParse(startBox.Text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var startAt)) throw new InvalidOperationException(Localization.Translate("ErrorInvalidStartTime"));
                _schedulerWizard.Name = nameBox.Text.Trim();
                _schedulerWizard.Frequency = ((ScheduleFrequencyChoice)frequencyBox.SelectedItem).Frequency;
                _schedulerWizard.StartAt = startAt;
                _schedulerWizard.DeleteSourceContentsAfterSuccess = deleteBox.IsChecked == true;
                ShowCreateSetup();
            }
            catch (Exception ex) { ShowError(ex); }
        };

        ContentHost.Content = Page(Localization.Translate("SchedulerTitle"), Localization.Translate("SchedulerSubtitle"), body, Footer(back, next));
    }
}
