/*
 * Builds the create and open wizard pages of the main window, and stores each page's input back
 * into the shared _create and _open state. Each Show method sets _currentView, builds a StackPanel
 * body and replaces ContentHost.Content with a page that has Back and primary buttons. The create
 * path runs from the layer pages through the summary to the warning page, whose Start button calls
 * CreateContainerCore. The open path runs from setup through the per-layer key pages to the ready
 * page, whose button calls Open. Back buttons save with the key optional and forward buttons save
 * with the key required, and a thrown validation error keeps the current page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Startup;
using LockBox.Licensing;

namespace LockBox;

public partial class MainWindow
{
    /// <summary>
    /// Renders the page for one zero-based layer and shows it as index + 1 of LayerCount.
    /// _create.Layers must already hold an entry at index; EnsureCreateLayerCount sizes the list to
    /// match LayerCount.
    /// </summary>
    private void ShowCreateLayer(int index)
    {
        _currentView = ViewKind.CreateLayer;
        _currentCreateLayerIndex = index;
        var layer = _create.Layers[index];
        // In random-key mode a key is generated only when the layer has none, so going back and
        // forth keeps the key that was already generated.
        if (_create.UseRandomLayerKeys && string.IsNullOrEmpty(layer.Key))
        {
            layer.Key = LockBoxContainerService.GenerateKey();
        }

        // If the stored algorithm is not among the allowed profiles, for example a fresh
        // LayerInput or an edition that no longer allows it, the first allowed profile is used.
        // This needs AllowedProfiles to hold at least one entry.
        var profiles = LicenseCache.AllowedProfiles;
        if (!profiles.Any(profile => profile.Id.Equals(layer.AlgorithmId, StringComparison.OrdinalIgnoreCase)))
        {
            layer.AlgorithmId = profiles[0].Id;
        }

        var algorithmBox = WithAutomationId(new ComboBox { ItemsSource = profiles, DisplayMemberPath = nameof(CryptoProfile.DisplayName), MinWidth = 320 }, "CreateLayerAlgorithmComboBox");
        // First finds a match here because the previous step ensured that layer.AlgorithmId names
        // an allowed profile.
        algorithmBox.SelectedItem = profiles.First(profile => profile.Id.Equals(layer.AlgorithmId, StringComparison.OrdinalIgnoreCase));
        // The key box is built in both key modes. In random mode it is never shown but still holds
        // the generated key, so SaveCreateLayer writes that key back unchanged.
        var keyBox = WithAutomationId(new TextBox { Text = layer.Key }, "CreateLayerKeyTextBox");
        AttachSecretInputRules(keyBox);

        var body = new StackPanel();
        AddField(body, Localization.Translate("LayerAlgorithmLabel", index + 1), algorithmBox);
        // Editions without strong algorithms get a notice naming the restricted algorithm family
        // and the current edition.
        if (!LicenseCache.Current.Policy.AllowsStrongAlgorithms)
        {
            body.Children.Add(LicenseNotice(Localization.Translate("LicenseRestrictionAlgorithm", "AES-256 / ChaCha20-Poly1305 / AES-CCM / Serpent / Twofish / Camellia / ARIA", LicenseEditionLabels.EditionName(LicenseCache.Current.Edition))));
        }
        if (!_create.UseRandomLayerKeys)
        {
            AddField(body, Localization.Translate("LayerKeyLabel"), keyBox);
        }
        else
        {
            body.Children.Add(SmallText(Localization.Translate("KeyModeGenerated")));
        }

        var keyButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        var generateButton = WithAutomationId(SecondaryButton(Localization.Translate("GenerateKeyButton")), "CreateLayerGenerateKeyButton");
        generateButton.MinWidth = 170;
        generateButton.Margin = new Thickness(0, 0, 6, 0);
        // Generate only replaces the box text. The layer itself changes only when Back or Next
        // saves the page.
        generateButton.Click += (_, _) => keyBox.Text = LockBoxContainerService.GenerateKey();
        var copyButton = WithAutomationId(SecondaryButton(Localization.Translate("CopyKeyButton")), "CreateLayerCopyKeyButton");
        copyButton.MinWidth = 150;
        copyButton.Click += (_, _) => CopyToClipboard(keyBox.Text);
        keyButtons.Children.Add(generateButton);
        keyButtons.Children.Add(copyButton);
        // The generate and copy buttons appear only when keys are typed by hand, matching the
        // visibility of the key field.
        if (!_create.UseRandomLayerKeys)
        {
            body.Children.Add(keyButtons);
        }

        var back = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "CreateLayerBackButton");
        // Back saves without requiring a key, so a half-filled layer can be left. Any text that is
        // present is still validated; a refused key is shown and the page stays.
        back.Click += (_, _) =>
        {
            try
            {
                SaveCreateLayer(index, algorithmBox, keyBox, false);
                if (index == 0) ShowCreateSetup();
                else ShowCreateLayer(index - 1);
            }
            catch (Exception ex) { ShowError(ex); }
        };
        // On the last layer the primary button leads to the summary instead of the next layer. For
        // example, with LayerCount 3, index 2 shows the summary label.
        var next = WithAutomationId(PrimaryButton(index == _create.LayerCount - 1 ? Localization.Translate("SummaryButton") : Localization.Translate("NextButton")), "CreateLayerNextButton");
        next.Click += (_, _) =>
        {
            try
            {
                // SaveCreateLayer throws on a missing algorithm, a missing or invalid key, or an
                // unlicensed profile. The catch shows the error and leaves the user on this layer.
                SaveCreateLayer(index, algorithmBox, keyBox, true);
                if (index == _create.LayerCount - 1) ShowCreateSummary();
                else ShowCreateLayer(index + 1);
            }
            catch (Exception ex) { ShowError(ex); }
        };

        ContentHost.Content = Page(Localization.Translate("LayerTitle", index + 1, _create.LayerCount), Localization.Translate("LayerSubtitle"), body, Footer(back, next));
    }

    private void ShowCreateSummary()
    {
        _currentView = ViewKind.CreateSummary;
        // In scheduler mode the scheduler summary and a newline come before the container summary,
        // so both appear in one text.
        var summary = (_isSchedulerWizard ? BuildSchedulerSummary() + Environment.NewLine : "") + BuildCreateSummary();
        var body = new StackPanel();
        var summaryBox = WithAutomationId(SummaryBox(summary), "CreateSummaryTextBox");
        body.Children.Add(summaryBox);

        var copy = WithAutomationId(SecondaryButton(Localization.Translate("CopyAllButton")), "CreateSummaryCopyButton");
        copy.Margin = new Thickness(0, 12, 0, 0);
        copy.HorizontalAlignment = HorizontalAlignment.Left;
        // Copy uses the summary string built when the page was shown, not a fresh one.
        copy.Click += (_, _) => CopyToClipboard(summary);
        body.Children.Add(copy);

        var cancel = WithAutomationId(SecondaryButton(Localization.Translate("CancelButton")), "CreateSummaryCancelButton");
        // Cancel clears the scheduler flag so that a later wizard run starts as a plain create.
        cancel.Click += (_, _) => { _isSchedulerWizard = false; ShowWelcome(); };
        var ok = WithAutomationId(PrimaryButton(Localization.Translate("OkButton")), "CreateSummaryOkButton");
        ok.Click += (_, _) => ShowCreateWarning();

        ContentHost.Content = Page(Localization.Translate("SummaryTitle"), Localization.Translate("SummarySubtitle"), body, Footer(cancel, ok));
    }

    /// <summary>
    /// Final confirmation page. It holds the verify option, the warning text, a way to review the
    /// keys and the delete-source choice, and its Start button begins creation or scheduling.
    /// </summary>
    private void ShowCreateWarning()
    {
        _currentView = ViewKind.CreateWarning;
        var body = new StackPanel();
        var verifyAfterCreate = WithAutomationId(new CheckBox
        {
            Content = Localization.Translate("VerifyAfterCreateOption"),
            IsChecked = _create.VerifyAfterCreate,
            Margin = new Thickness(0, 0, 0, 12)
        }, "CreateVerifyAfterCreateCheckBox");
        // Both toggle directions re-run UpdateCreateDeleteSourceAvailability, so it sees every
        // change of the verify option.
        verifyAfterCreate.Checked += (_, _) => UpdateCreateDeleteSourceAvailability();
        verifyAfterCreate.Unchecked += (_, _) => UpdateCreateDeleteSourceAvailability();
        body.Children.Add(verifyAfterCreate);
        body.Children.Add(new TextBlock
        {
            Text = _isSchedulerWizard ? Localization.Translate("SchedulerFinalWarning") : Localization.Translate("WarningText"),
            Foreground = Brushes.DarkRed,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        });
        if (_isSchedulerWizard)
        {
            body.Children.Add(SmallText(Localization.Translate("SchedulerKeepAppOpen")));
            var summary = SummaryBox(BuildSchedulerSummary());
            summary.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(summary);
        }
        var showButton = WithAutomationId(SecondaryButton(Localization.Translate("ShowKeysAgainButton")), "CreateWarningShowKeysButton");
        showButton.Margin = new Thickness(0, 0, 0, 18);
        showButton.HorizontalAlignment = HorizontalAlignment.Left;
        showButton.Click += (_, _) => ConfirmAndShowKeysAgain();
        body.Children.Add(showButton);
        // deleteBox stays null in scheduler mode. There the delete choice comes from
        // _schedulerWizard and is only shown as text.
        CheckBox deleteBox = null;
        if (_isSchedulerWizard)
        {
            body.Children.Add(SmallText(_schedulerWizard.DeleteSourceContentsAfterSuccess
                ? Localization.Translate("SchedulerDeleteSourceContentsEnabled")
                : Localization.Translate("SchedulerDeleteSourceContentsDisabled")));
        }
        else
        {
            deleteBox = WithAutomationId(new CheckBox
            {
                Content = Localization.Translate("DeleteSourceFolderOption"),
                IsChecked = _create.DeleteSourceFolderAfterSuccess,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18)
            }, "CreateWarningDeleteSourceCheckBox");
            body.Children.Add(deleteBox);
        }

        var statusText = WithAutomationId(SmallText(""), "CreateWarningStatusText");
        // The progress bar runs from 0 to 100 and starts collapsed, so it takes no space until it
        // is made visible.
        var progressBar = WithAutomationId(new ProgressBar
        {
            Height = 22,
            Minimum = 0,
            Maximum = 100,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 8)
        }, "CreateWarningProgressBar");
        body.Children.Add(progressBar);
        body.Children.Add(statusText);

        var backButton = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "CreateWarningBackButton");
        backButton.Click += (_, _) => ShowCreateSummary();
        var startButton = WithAutomationId(PrimaryButton(_isSchedulerWizard ? Localization.Translate("SchedulerStartTaskButton") : Localization.Translate("StartButton")), "CreateWarningStartButton");
        // The same handler starts both a direct create and a scheduler task. Only the button label
        // differs between the modes.
        startButton.Click += (_, _) => CreateContainerCore();

        ContentHost.Content = Page(_isSchedulerWizard ? Localization.Translate("SchedulerFinalTitle") : Localization.Translate("FinalCheckTitle"), _isSchedulerWizard ? Localization.Translate("SchedulerFinalSubtitle") : Localization.Translate("ReadyCreateSubtitle"), body, Footer(backButton, startButton));
    }

    /// <summary>
    /// First open-wizard page. When _verifyOnly is set the output folder field is left out and the
    /// title and hint switch to verification wording.
    /// </summary>
    private void ShowOpenSetup()
    {
        _currentView = ViewKind.OpenSetup;
        var containerBox = WithAutomationId(new TextBox { Text = _open.ContainerPath }, "OpenContainerTextBox");
        var outputBox = WithAutomationId(new TextBox { Text = _open.OutputFolderPath }, "OpenOutputFolderTextBox");
        var masterBox = WithAutomationId(new PasswordBox { Password = _open.MasterPassword }, "OpenMasterPasswordBox");
        var statusText = WithAutomationId(SmallText(""), "OpenSetupStatusText");
        AttachSecretInputRules(masterBox);

        var body = new StackPanel();
        AddField(body, Localization.Translate("ContainerFileLabel"), PathRow(containerBox, Localization.Translate("BrowseButton"), BrowseContainer));
        body.Children.Add(SmallText(Localization.Translate("ContainerSplitOpenHint")));
        if (!_verifyOnly)
        {
            AddField(body, Localization.Translate("OutputFolderLabel"), PathRow(outputBox, Localization.Translate("BrowseButton"), BrowseOutput));
        }
        AddField(body, Localization.Translate("MasterPasswordLabel"), masterBox);
        body.Children.Add(statusText);

        var backButton = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "OpenSetupBackButton");
        backButton.Click += (_, _) => ShowWelcome();
        var nextButton = WithAutomationId(PrimaryButton(Localization.Translate("ReadMetadataButton")), "OpenSetupReadMetadataButton");
        // Reading metadata is the step that moves on from setup. The key pages depend on
        // _open.Metadata.
        nextButton.Click += (_, _) => ReadMetadataCore();

        ContentHost.Content = Page(Localization.Translate(_verifyOnly ? "VerifyContainerButton" : "OpenTitle"), Localization.Translate(_verifyOnly ? "VerifyNoDiskHint" : "WizardStepOne"), body, Footer(backButton, nextButton));
    }

    /// <summary>
    /// Shows the key page for the layer at position index in Index order. Containers made with
    /// random layer keys go to the key file page instead.
    /// </summary>
    private void ShowOpenKey(int index)
    {
        // The null-conditional test lets null metadata fall through to the check below, which
        // sends the user back to setup.
        if (_open.Metadata?.UsesRandomLayerKeys == true)
        {
            ShowOpenKeyFile(index);
            return;
        }

        _currentView = ViewKind.OpenKey;
        _currentOpenKeyIndex = index;
        if (_open.Metadata == null) { ShowOpenSetup(); return; }
        // Pages follow the layers in ascending Index order, while keys are stored at layer.Index -
        // 1. For example, with Index values 1 and 2, page index 0 edits the layer with Index 1 and
        // reads and writes _open.Keys[0].
        var layers = _open.Metadata.Layers.OrderBy(h => h.Index).ToList();
        var layer = layers[index];
        var profile = CryptoProfiles.GetById(layer.AlgorithmId);
        var keyBox = WithAutomationId(new TextBox { Text = _open.Keys[layer.Index - 1] }, "OpenLayerKeyTextBox");
        AttachSecretInputRules(keyBox);

        var body = new StackPanel();
        AddField(body, Localization.Translate("OpenKeyIterationLabel", layer.Index), ReadOnlyText(profile.DisplayName));
        AddField(body, Localization.Translate("OpenKeyLabel"), keyBox);
        var paste = WithAutomationId(SecondaryButton(Localization.Translate("PasteClipboardButton")), "OpenLayerPasteButton");
        paste.Margin = new Thickness(0, 0, 0, 0);
        paste.HorizontalAlignment = HorizontalAlignment.Left;
        // Pasted text is validated before it reaches the box, so rejected text never replaces the
        // current key. An empty clipboard or one without text does nothing.
        paste.Click += (_, _) =>
        {
            if (Clipboard.ContainsText())
            {
                var pasted = Clipboard.GetText();
                try { ValidateSecret(Localization.Translate("SecretIterationKeyName", layer.Index), pasted); keyBox.Text = pasted; }
                catch (Exception ex) { ShowError(ex); }
            }
        };
        body.Children.Add(paste);

        var back = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "OpenLayerBackButton");
        back.Click += (_, _) =>
        {
            try
            {
                SaveOpenKey(layer, keyBox, false);
                // Back from the first key returns to setup, and from any other key to the previous
                // layer.
                if (index == 0) ShowOpenSetup(); else ShowOpenKey(index - 1);
            }
            catch (Exception ex) { ShowError(ex); }
        };
        var next = WithAutomationId(PrimaryButton(index == layers.Count - 1 ? Localization.Translate("SummaryButton") : Localization.Translate("NextButton")), "OpenLayerNextButton");
        next.Click += (_, _) =>
        {
            try
            {
                SaveOpenKey(layer, keyBox, true);
                // After the last layer's key the ready page follows. Its Back button returns here.
                if (index == layers.Count - 1) ShowOpenReady(); else ShowOpenKey(index + 1);
            }
            catch (Exception ex) { ShowError(ex); }
        };

        ContentHost.Content = Page(Localization.Translate("OpenKeyTitle", index + 1, layers.Count), Localization.Translate("OpenKeySubtitle"), body, Footer(back, next));
    }

    /// <summary>
    /// Shows a summary of the open operation and the button that starts unpacking, or verifying
    /// when _verifyOnly is set. Without metadata it falls back to setup.
    /// </summary>
    private void ShowOpenReady()
    {
        _currentView = ViewKind.OpenReady;
        if (_open.Metadata == null) { ShowOpenSetup(); return; }
        var body = new StackPanel();
        body.Children.Add(WithAutomationId(SummaryBox(BuildOpenSummary()), "OpenReadySummaryTextBox"));
        var statusText = WithAutomationId(SmallText(""), "OpenReadyStatusText");
        var progressBar = WithAutomationId(new ProgressBar
        {
            Height = 22,
            Minimum = 0,
            Maximum = 100,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 12, 0, 8)
        }, "OpenReadyProgressBar");
        body.Children.Add(progressBar);
        body.Children.Add(statusText);

        var backButton = WithAutomationId(SecondaryButton(Localization.Translate("BackButton")), "OpenReadyBackButton");
        // Back goes to the last key page, counted from KeyFiles in random-key mode and from Keys
        // otherwise. In random-key mode ShowOpenKey then hands off to the key file page.
        backButton.Click += (_, _) => ShowOpenKey(_open.Metadata.UsesRandomLayerKeys ? (_open.KeyFiles.Count - 1) : (_open.Keys.Count - 1));
        var startButton = WithAutomationId(PrimaryButton(Localization.Translate(_verifyOnly ? "VerifyContainerButton" : "UnpackButton")), _verifyOnly ? "OpenReadyVerifyButton" : "OpenReadyUnpackButton");
        startButton.Click += (_, _) => Open();

        ContentHost.Content = Page(Localization.Translate(_verifyOnly ? "VerifyContainerButton" : "OpenReadyTitle"), Localization.Translate(_verifyOnly ? "VerifyNoDiskHint" : "OpenReadySubtitle"), body, Footer(backButton, startButton));
    }

    /// <summary>
    /// Registers the wizard's create request as a scheduled task. The request is built with source
    /// deletion off, and the task carries its own DeleteSourceContentsAfterSuccess flag from the
    /// scheduler wizard.
    /// </summary>
    private void AddScheduledTaskFromWizard()
    {
        var request = BuildCurrentCreateRequest(false);
        _scheduler.AddTask(new ScheduledContainerTaskDefinition
        {
            Name = _schedulerWizard.Name,
            Frequency = _schedulerWizard.Frequency,
            StartAt = _schedulerWizard.StartAt,
            Request = request,
            DeleteSourceContentsAfterSuccess = _schedulerWizard.DeleteSourceContentsAfterSuccess
        });
    }

    /// <summary>
    /// Copies the wizard state into a create request. Split size is 0 when splitting is off, the
    /// destruction password is null when it is disabled, and KeySetId is Guid.Empty unless random
    /// keys are used. Layers are numbered from 1 in list order.
    /// </summary>
    private CreateContainerRequest BuildCurrentCreateRequest(bool deleteSourceFolderAfterSuccess)
    {
        return new CreateContainerRequest
        {
            SourceFolderPath = _create.SourceFolderPath,
            OutputContainerPath = _create.OutputContainerPath,
            MasterPassword = _create.MasterPassword,
            CompressionEnabled = _create.CompressionEnabled,
            PaddingBytes = LockBoxContainerService.ToBytes(_create.PaddingValue, _create.PaddingUnit),
            SplitPartSizeBytes = _create.SplitEnabled ? LockBoxContainerService.ToBytes(_create.SplitPartSizeValue, _create.SplitPartSizeUnit) : 0L,
            DestructionPassword = _create.DestructionPasswordEnabled ? _create.DestructionPassword : null,
            UseRandomLayerKeys = _create.UseRandomLayerKeys,
            KeySetId = _create.UseRandomLayerKeys ? _create.KeySetId : Guid.Empty,
            DeleteSourceFolderAfterSuccess = !_create.UseRandomLayerKeys && deleteSourceFolderAfterSuccess,
            VerifyAfterCreate = _create.VerifyAfterCreate || (_create.UseRandomLayerKeys && deleteSourceFolderAfterSuccess),
            LicenseEdition = LicenseCache.Current.Edition,
            Layers = _create.Layers.Select((layer, index) => new EncryptionLayerRequest { Index = index + 1, AlgorithmId = layer.AlgorithmId, Key = layer.Key }).ToList()
        };
    }

    /// <summary>
    /// Checks the page input and writes it to the layer only after every check passes, so a thrown
    /// error leaves the stored layer unchanged.
    /// </summary>
    private void SaveCreateLayer(int index, ComboBox algorithmBox, TextBox keyBox, bool requireKey)
    {
        if (algorithmBox.SelectedItem is not CryptoProfile profile) throw new InvalidOperationException(Localization.Translate("ErrorChooseAlgorithm"));
        // With requireKey, whitespace-only keys are rejected. Non-empty text is validated
        // untrimmed, outer spaces allowed, and stored trimmed.
        if (requireKey && string.IsNullOrWhiteSpace(keyBox.Text)) throw new InvalidOperationException(Localization.Translate("ErrorEnterKeyIteration", index + 1));
        if (!string.IsNullOrEmpty(keyBox.Text)) ValidateSecret(Localization.Translate("SecretIterationKeyName", index + 1), keyBox.Text);
        // The license is checked again on save, so a profile that is not allowed is refused even
        // if the combo box offered it.
        if (!LicenseCache.IsAllowed(profile)) throw new InvalidOperationException(Localization.Translate("LicenseRestrictionAlgorithm", profile.DisplayName, LicenseEditionLabels.EditionName(LicenseCache.Current.Edition)));
        _create.Layers[index].AlgorithmId = profile.Id;
        _create.Layers[index].Key = keyBox.Text.Trim();
    }

    /// <summary>
    /// The open-side counterpart of SaveCreateLayer. It uses the same key rules, has no algorithm
    /// or license check, and stores the trimmed key at layer.Index - 1.
    /// </summary>
    private void SaveOpenKey(EncryptionLayerMetadata layer, TextBox keyBox, bool requireKey)
    {
        if (requireKey && string.IsNullOrWhiteSpace(keyBox.Text)) throw new InvalidOperationException(Localization.Translate("ErrorEnterKeyIteration", layer.Index));
        if (!string.IsNullOrEmpty(keyBox.Text)) ValidateSecret(Localization.Translate("SecretIterationKeyName", layer.Index), keyBox.Text);
        _open.Keys[layer.Index - 1] = keyBox.Text.Trim();
    }

    /// <summary>
    /// Grows or shrinks _create.Layers to LayerCount. New entries are blank LayerInput objects, and
    /// removal starts from the end, so earlier layers keep their settings. For example, going from
    /// 3 to 2 layers drops only the third layer.
    /// </summary>
    private void EnsureCreateLayerCount()
    {
        while (_create.Layers.Count < _create.LayerCount) _create.Layers.Add(new LayerInput());
        while (_create.Layers.Count > _create.LayerCount) _create.Layers.RemoveAt(_create.Layers.Count - 1);
    }
}
