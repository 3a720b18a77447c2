/*
 * Checks startup argument parsing, window sizing against the screen's working area, and string
 * lookup with language fallback. The whole assembly runs its tests one at a time, because the
 * language test changes the process-wide current language of Localization and then restores it.
 */
using App.Startup;
using LockBox;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LockBox.Tests;

public class StartupTests
{
    [Fact]
    public void ParseReadsTheShortcutAndEachFlag()
    {
        // A single bare argument means open that container; in the third case the flag matches
        // regardless of case and the tokens around it are ignored.
        Assert.Equal(new AppStartupCommand(AppStartupCommandKind.OpenContainer, "a.LBX"), AppStartupCommand.Parse(["a.LBX"]));
        Assert.Equal(new AppStartupCommand(AppStartupCommandKind.OpenContainer, "p"), AppStartupCommand.Parse(["--open", "p"]));
        Assert.Equal(new AppStartupCommand(AppStartupCommandKind.CreateFromFolder, "p"), AppStartupCommand.Parse(["x", "--Create-From-Folder", "p", "y"]));
        Assert.Equal(new AppStartupCommand(AppStartupCommandKind.QuickCreateFromFolder, "p"), AppStartupCommand.Parse(["--quick-create", "p"]));
    }

    [Fact]
    public void ParseFallsBackToNoneForAMissingPathOrUnknownFlag()
    {
        // Assert.Same shows that every failed parse returns the one shared None instance,
        // including a flag with no path and an unknown flag placed before a valid one.
        Assert.Same(AppStartupCommand.None, AppStartupCommand.Parse([]));
        Assert.Same(AppStartupCommand.None, AppStartupCommand.Parse(["--open"]));
        Assert.Same(AppStartupCommand.None, AppStartupCommand.Parse(["--unknown", "p", "--open", "q"]));
    }

    [Fact]
    public void WindowShrinksToTheWorkingAreaAndNeverGrows()
    {
        ResponsiveWindowSize small = WindowSizeCalculator.CalculateWindowSize(1280, 720);
        // A 1280 by 720 area gives a height of 704, 16 less than the area, and a width of at most
        // 1264; a 4000 by 3000 area keeps the design size at scale 1.
        Assert.Equal(704, small.Height, 6);
        Assert.True(small.Width <= 1264);
        ResponsiveWindowSize large = WindowSizeCalculator.CalculateWindowSize(4000, 3000);
        Assert.Equal((WindowSizeCalculator.DesignWidth, WindowSizeCalculator.DesignHeight, 1.0), (large.Width, large.Height, large.Scale));
        Assert.Throws<ArgumentOutOfRangeException>(() => WindowSizeCalculator.CalculateWindowSize(0, 720));
        Assert.Throws<ArgumentOutOfRangeException>(() => WindowSizeCalculator.CalculateWindowSize(1280, double.NaN));
    }

    [Fact]
    public void TranslateUsesCatalogFallbackOverrideAndKey()
    {
        try
        {
            Localization.SetLanguage("en", persist: false, raiseEvent: false);
            Assert.Equal("Layer 2 of 5", Localization.Translate("LayerTitle", 2, 5));
            Localization.SetLanguage("de", persist: false, raiseEvent: false);
            Assert.Equal("de", Localization.CurrentLanguageCode);
            // German has no entry for this key, so the English text comes back; the next key has a
            // German entry, and an unknown key is returned unchanged.
            Assert.Equal("Choose an existing folder.", Localization.Translate("ServiceChooseExistingFolder"));
            Assert.Equal("Vorgang unterbrochen", Localization.Translate("InterruptedOperationTitle"));
            Assert.Equal("NoSuchKey", Localization.Translate("NoSuchKey"));
        }
        finally
        {
            // Restores English even when an assertion fails, so later tests start in the same
            // language.
            Localization.SetLanguage("en", persist: false, raiseEvent: false);
        }
    }
}
