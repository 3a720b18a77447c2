/*
 * Runs the last steps of the open/verify and create wizards, and the import and export of
 * scheduled tasks. ReadMetadataCore copies the form into _open, checks it, reads the container
 * metadata with the master password, and sizes the per-layer key lists before the first key page;
 * Open then verifies or extracts with those keys. CreateContainerCore either adds a scheduled task
 * or runs a create request; with generated keys it then asks where to save key files, and only
 * after they are saved does it delete the source folder. Each async handler disables ContentHost
 * while it awaits and re-enables it in finally. On success the wizard state is replaced by a fresh
 * object and the welcome screen is shown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using App.Startup;

namespace LockBox;

public partial class MainWindow
{
    /// <summary>
    /// An async void handler, so every exception is caught inside and none reaches the dispatcher.
    /// Disabling ContentHost blocks input while the read is awaited, and finally restores it on
    /// every path.
    /// </summary>
    private async void ReadMetadataCore()
    {
        // Looked up before the try so the catch can clear the status text.
        var statusText = Find<TextBlock>("OpenSetupStatusText");
        ContentHost.IsEnabled = false;
        try
        {
            // The paths are trimmed, but the password is taken verbatim, so leading or trailing
            // spaces stay part of it.
            _open.ContainerPath = Find<TextBox>("OpenContainerTextBox").Text.Trim();
            // Verify-only mode shows no output folder box.
            if (!_verifyOnly) _open.OutputFolderPath = Find<TextBox>("OpenOutputFolderTextBox").Text.Trim();
            _open.MasterPassword = Find<PasswordBox>("OpenMasterPasswordBox").Password;
            // The checks run in order and the first failure throws; the catch below shows it, and
            // no metadata is read.
            if (string.IsNullOrWhiteSpace(_open.ContainerPath)) throw new InvalidOperationException(Localization.Translate("ServiceChooseExistingContainer"));
            if (!_verifyOnly && string.IsNullOrWhiteSpace(_open.OutputFolderPath)) throw new InvalidOperationException(Localization.Translate("ServiceChooseOutputFolder"));
            // IsNullOrEmpty rather than IsNullOrWhiteSpace, so a password made only of spaces
            // passes here and goes on to ValidateSecret.
            if (string.IsNullOrEmpty(_open.MasterPassword)) throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));
            ValidateSecret(Localization.Translate("MasterPasswordLabel"), _open.MasterPassword);
            statusText.Text = Localization.Translate("ReadingMetadataStatus");

            var result = await LockBoxContainerService.ReadVerificationMetadataAsync(_open.ContainerPath, _open.MasterPassword);
            _open.Metadata = result.Metadata;
            // The next four loops make Keys and KeyFiles hold exactly one entry per layer and keep
            // existing entries at their indexes. For example, with 2 stored keys and 3 layers Keys
            // becomes ["a", "b", ""]; with 4 stored keys and 3 layers the last one is dropped.
            var count = result.Metadata.Layers.Count;
            while (_open.Keys.Count < count) _open.Keys.Add("");
            while (_open.Keys.Count > count) _open.Keys.RemoveAt(_open.Keys.Count - 1);
            while (_open.KeyFiles.Count < count) _open.KeyFiles.Add("");
            while (_open.KeyFiles.Count > count) _open.KeyFiles.RemoveAt(_open.KeyFiles.Count - 1);
            // Marks the keys as typed, so the summary reports typed keys until they are loaded
            // from key files.
            _open.KeysLoadedFromArchive = false;
            // The key pages start at layer index 0.
            ShowOpenKey(0);
        }
        catch (ContainerDestructionTriggeredException ex) { ShowDestroyed(ex); }
        catch (Exception ex)
        {
            // Only the status is cleared; _open keeps the entered values so the user can correct
            // them and retry.
            statusText.Text = "";
            ShowError(ex);
        }
        finally { ContentHost.IsEnabled = true; }
    }

    private async void Open()
    {
        var progressBar = Find<ProgressBar>("OpenReadyProgressBar");
        var statusText = Find<TextBlock>("OpenReadyStatusText");
        // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // lambda can set the controls directly.
        var progress = new Progress<ContainerProgress>(value => { progressBar.Value = value.Percent; statusText.Text = value.Message; });
        progressBar.Visibility = Visibility.Visible;
        ContentHost.IsEnabled = false;
        try
        {
            // Verify-only mode passes no output folder; its result is shown as text instead of a
            // completion message.
            if (_verifyOnly)
            {
                var result = await LockBoxContainerService.VerifyContainerAsync(new VerifyContainerRequest
                {
                    ContainerPath = _open.ContainerPath,
                    MasterPassword = _open.MasterPassword,
                    LayerKeysInOriginalOrder = _open.Keys
                }, progress);
                MessageBox.Show(this, result.ToDisplayText(), Localization.Translate("VerifyContainerButton"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                await LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
                {
                    ContainerPath = _open.ContainerPath,
                    OutputFolderPath = _open.OutputFolderPath,
                    MasterPassword = _open.MasterPassword,
                    LayerKeysInOriginalOrder = _open.Keys
                }, progress);
                MessageBox.Show(this, Localization.Translate("OpenCompleted", _open.OutputFolderPath), "LockBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // A fresh state drops the master password, keys and metadata from the window once the
            // work is done.
            _open = new OpenWizardState();
            ShowWelcome();
        }
        catch (ContainerDestructionTriggeredException ex) { ShowDestroyed(ex); }
        catch (Exception ex)
        {
            // The progress bar is hidden only on failure; on success the welcome screen replaces
            // the page.
            progressBar.Visibility = Visibility.Collapsed;
            statusText.Text = "";
            ShowError(ex);
        }
        finally { ContentHost.IsEnabled = true; }
    }

    /// <summary>
    /// The destruction password wiped the container: the message says so and the wizard ends.
    /// </summary>
    private void ShowDestroyed(ContainerDestructionTriggeredException ex)
    {
        ShowError(ex);
        // The state is reset after the error is shown, so nothing from the destroyed container
        // stays in the wizard.
        _open = new OpenWizardState();
        ShowWelcome();
    }

    private async void CreateContainerCore()
    {
        // Read before the branch, so _create holds the setting in both modes.
        _create.VerifyAfterCreate = Find<CheckBox>("CreateVerifyAfterCreateCheckBox").IsChecked == true;
        // Scheduler mode creates no container now. It registers a task, shows no progress and
        // leaves ContentHost enabled.
        if (_isSchedulerWizard)
        {
            try
            {
                AddScheduledTaskFromWizard();
                MessageBox.Show(this, Localization.Translate("SchedulerTaskAdded", _schedulerWizard.Name), "LockBox", MessageBoxButton.OK, MessageBoxImage.Information);
                _create = new CreateWizardState();
                ShowWelcome();
            }
            catch (Exception ex) { ShowError(ex); }
            return;
        }

        var deleteBox = Find<CheckBox>("CreateWarningDeleteSourceCheckBox");
        // A disabled checkbox counts as unchecked even if IsChecked is still true.
        _create.DeleteSourceFolderAfterSuccess = deleteBox.IsEnabled && deleteBox.IsChecked == true;
        var progressBar = Find<ProgressBar>("CreateWarningProgressBar");
        var statusText = Find<TextBlock>("CreateWarningStatusText");
        var progress = new Progress<ContainerProgress>(value => { progressBar.Value = value.Percent; statusText.Text = value.Message; });
        progressBar.Visibility = Visibility.Visible;
        ContentHost.IsEnabled = false;
        try
        {
            var elapsed = await LockBoxContainerService.CreateContainerAsync(BuildCurrentCreateRequest(_create.DeleteSourceFolderAfterSuccess), progress);
            // Generated keys exist only in memory until they are saved as key files, and the
            // source folder may go only after that (the request verified the container).
            if (_create.UseRandomLayerKeys && SaveKeyFilesAfterCreate() && _create.DeleteSourceFolderAfterSuccess)
            {
                // Reached only with generated keys, and only after the key files were saved; with
                // typed keys this method never deletes the folder itself.
                LockBoxContainerService.DeleteSourceFolder(_create.SourceFolderPath);
            }
            // Elapsed time is formatted in the invariant culture, e.g. 1 h 2 min 5 s gives
            // "01:02:05"; hh is the hours component, so a 25-hour run would show 01.
            MessageBox.Show(this, Localization.Translate("CreateCompleted", _create.OutputContainerPath, elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)), "LockBox", MessageBoxButton.OK, MessageBoxImage.Information);
            _create = new CreateWizardState();
            ShowWelcome();
        }
        catch (Exception ex)
        {
            // Same failure handling as Open: the form stays filled so the user can retry.
            progressBar.Visibility = Visibility.Collapsed;
            statusText.Text = "";
            ShowError(ex);
        }
        finally { ContentHost.IsEnabled = true; }
    }

    /// <summary>
    /// Asks for a folder until the key files are saved there; the user may give up only after a
    /// warning. Returns whether they were saved.
    /// </summary>
    private bool SaveKeyFilesAfterCreate()
    {
        // Loops until the files are saved or the user confirms giving up. Cancelling the dialog
        // and answering No reopens it, and a failed save shows the error and asks for a folder
        // again.
        while (true)
        {
            var dialog = new OpenFolderDialog { Title = Localization.Translate("ChooseKeyFolderTitle") };
            if (dialog.ShowDialog(this) != true)
            {
                if (MessageBox.Show(this, Localization.Translate("KeyFilesNotSavedConfirm"), "LockBox", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) return false;
                continue;
            }
            try
            {
                // The keys are passed in layer order, together with the container path and
                // KeySetId.
                var files = KeyArchiveService.SaveKeyFiles(_create.OutputContainerPath, _create.KeySetId, _create.Layers.Select(layer => layer.Key).ToList(), dialog.FolderName);
                MessageBox.Show(this, Localization.Translate("KeyFilesSaved", files.Count, dialog.FolderName), "LockBox", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex) { ShowError(ex); }
        }
    }

    /// <summary>
    /// Layers are numbered by position starting at 1, e.g. three layers give Layer 1 to Layer 3.
    /// Padding shows a size only when it is above zero, and split shows one only when it is
    /// enabled; otherwise they show Off.
    /// </summary>
    private string BuildCreateSummary()
    {
        var lines = new List<string>
        {
            Localization.Translate("SummarySourceFolder", _create.SourceFolderPath),
            Localization.Translate("SummaryContainer", _create.OutputContainerPath)
        };
        lines.AddRange(_create.Layers.Select((layer, index) => Localization.Translate("SummaryLayer", index + 1, CryptoProfiles.GetById(layer.AlgorithmId).DisplayName)));
        lines.Add(Localization.Translate("SummaryKeys", Localization.Translate(_create.UseRandomLayerKeys ? "SummaryKeysGenerated" : "SummaryKeysTyped")));
        lines.Add(Localization.Translate("SummaryCompression", OnOff(_create.CompressionEnabled)));
        lines.Add(Localization.Translate("SummaryPadding", _create.PaddingValue > 0 ? SizeText(_create.PaddingValue, _create.PaddingUnit) : OnOff(false)));
        lines.Add(Localization.Translate("SummarySplit", _create.SplitEnabled ? SizeText(_create.SplitPartSizeValue, _create.SplitPartSizeUnit) : OnOff(false)));
        lines.Add(Localization.Translate("SummaryDestruction", OnOff(_create.DestructionPasswordEnabled)));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Built from the metadata read in ReadMetadataCore, so it needs _open.Metadata to be set.
    /// Layers are sorted by their stored Index and shown with that index, not with their position.
    /// </summary>
    private string BuildOpenSummary()
    {
        var metadata = _open.Metadata;
        var lines = new List<string> { Localization.Translate("SummaryContainer", _open.ContainerPath) };
        if (!_verifyOnly) lines.Add(Localization.Translate("SummaryOutputFolder", _open.OutputFolderPath));
        lines.Add(Localization.Translate("SummaryOriginalFolder", metadata.SourceFolderName));
        lines.Add(Localization.Translate("SummaryCreated", metadata.CreatedUtc));
        lines.AddRange(metadata.Layers.OrderBy(layer => layer.Index).Select(layer => Localization.Translate("SummaryLayer", layer.Index, CryptoProfiles.GetById(layer.AlgorithmId).DisplayName)));
        lines.Add(Localization.Translate("SummaryKeys", Localization.Translate(_open.KeysLoadedFromArchive ? "SummaryKeysFromFiles" : "SummaryKeysTyped")));
        lines.Add(Localization.Translate("SummaryCompression", OnOff(metadata.CompressionEnabled)));
        lines.Add(Localization.Translate("SummaryPadding", metadata.PaddingLength > 0 ? LockBoxContainerService.FormatBytes(metadata.PaddingLength) : OnOff(false)));
        // A null part size means the container is not split, and it is shown as Off.
        lines.Add(Localization.Translate("SummarySplit", metadata.SplitPartSizeBytes is long part ? LockBoxContainerService.FormatBytes(part) : OnOff(false)));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Describes the pending scheduled task: its name, localized frequency, start time in the
    /// current culture's short format, and the delete-contents choice.
    /// </summary>
    private string BuildSchedulerSummary()
    {
        return string.Join(Environment.NewLine,
            Localization.Translate("SummaryTaskName", _schedulerWizard.Name),
            Localization.Translate("SummaryFrequency", Localization.Translate(ContainerSchedulerService.FrequencyLocalizationKey(_schedulerWizard.Frequency))),
            Localization.Translate("SummaryStartAt", _schedulerWizard.StartAt.ToString("g", CultureInfo.CurrentCulture)),
            Localization.Translate(_schedulerWizard.DeleteSourceContentsAfterSuccess ? "SchedulerDeleteSourceContentsEnabled" : "SchedulerDeleteSourceContentsDisabled"));
    }

    private static string OnOff(bool value) => Localization.Translate(value ? "SummaryOn" : "SummaryOff");

    /// <summary>
    /// Any unit other than GB is shown as MB. The number uses the current culture, e.g. 1.5 shows
    /// as "1,5 GB" under German settings.
    /// </summary>
    private static string SizeText(decimal value, SizeUnit unit) => value.ToString(CultureInfo.CurrentCulture) + " " + (unit == SizeUnit.GB ? "GB" : "MB");

    /// <summary>
    /// Shows the keys only after a Yes to the warning, because they appear as plain text. The
    /// SummaryLayer format is reused with the key in place of the algorithm name.
    /// </summary>
    private void ConfirmAndShowKeysAgain()
    {
        if (MessageBox.Show(this, Localization.Translate("ShowKeysConfirm"), "LockBox", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var keys = _create.Layers.Select((layer, index) => Localization.Translate("SummaryLayer", index + 1, layer.Key));
        MessageBox.Show(this, string.Join(Environment.NewLine, keys), Localization.Translate("ShowKeysAgainButton"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// With generated keys the source folder may be deleted only after a verified create, so the
    /// checkbox is offered there only while verification is on. In scheduler mode there is no
    /// checkbox.
    /// </summary>
    private void UpdateCreateDeleteSourceAvailability()
    {
        var deleteBox = Find<CheckBox>("CreateWarningDeleteSourceCheckBox");
        // Returns quietly when the current page has no such checkbox.
        if (deleteBox == null) return;
        var offered = !_create.UseRandomLayerKeys || Find<CheckBox>("CreateVerifyAfterCreateCheckBox").IsChecked == true;
        deleteBox.IsEnabled = offered;
        // Clearing the check as well keeps a disabled box from showing a stale choice.
        if (!offered) deleteBox.IsChecked = false;
        deleteBox.ToolTip = offered ? null : Localization.Translate("KeyModeDeleteDeferred");
    }

    private void ImportScheduledTasks()
    {
        var dialog = new OpenFileDialog { Filter = TasksFileFilter };
        if (dialog.ShowDialog(this) != true) return;
        var password = AskPassword(Localization.Translate("ImportTasksButton"));
        // A null password means the prompt was cancelled, and nothing is imported.
        if (password == null) return;
        try
        {
            // The same edition is passed both to loading the file and to adding the tasks.
            var edition = LicenseCache.Current.Edition;
            var count = _scheduler.AddImportedTasks(ScheduledTasksFileService.Load(dialog.FileName, password, edition), edition);
            MessageBox.Show(this, Localization.Translate("TasksImported", count), "LockBox", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError(ex); }
        // Runs after success and after an error, but not when the user cancels a dialog.
        ShowWelcome();
    }

    private void ExportScheduledTasks()
    {
        // DefaultExt adds the tasks-file extension when the user types a name without one.
        var dialog = new SaveFileDialog { Filter = TasksFileFilter, DefaultExt = ScheduledTasksFileService.FileExtension };
        if (dialog.ShowDialog(this) != true) return;
        var password = AskPassword(Localization.Translate("ExportTasksButton"));
        if (password == null) return;
        try
        {
            // Exports the current task definitions under the chosen password; unlike import, it
            // stays on the current screen afterwards.
            ScheduledTasksFileService.Save(dialog.FileName, password, _scheduler.ExportTaskDefinitions());
            MessageBox.Show(this, Localization.Translate("TasksExported", dialog.FileName), "LockBox", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError(ex); }
    }
}
