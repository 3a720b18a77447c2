/*
 * Scales a fixed design size down to fit a screen's working area, less an 8-unit inset on each
 * side. It never scales up, and it keeps the aspect ratio.
 */
namespace App.Startup;

internal static class WindowSizeCalculator
{
    private const double HalfFrameThickness = 14;

    private const double MinimumExtent = 1;

    private const double FrameThickness = 28;

    internal const double DesignWidth = 1200 + FrameThickness;

    internal const double DesignHeight = 1120;

    internal const double MaximumDesignWidth = 1142;

    internal const double ScreenEdgeInset = 8;

    internal static ResponsiveWindowSize CalculateWindowSize(
        double workingAreaWidth,
        double workingAreaHeight)
    {
        // Rejects NaN, infinities, zero and negative sizes before any arithmetic.
        if (!double.IsFinite(workingAreaWidth) || workingAreaWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(workingAreaWidth));
        }

        if (!double.IsFinite(workingAreaHeight) || workingAreaHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(workingAreaHeight));
        }

        // Working areas of 16 or less are clamped to 1, so the ratios below stay positive.
        double availableWidth = Math.Max(
            MinimumExtent,
            workingAreaWidth - (2 * ScreenEdgeInset));
        double availableHeight = Math.Max(
            MinimumExtent,
            workingAreaHeight - (2 * ScreenEdgeInset));
        // The tighter axis sets the scale, capped at 1. For a 1000x800 area the available size is
        // 984x784, the ratios are 0.801 and 0.7, and the result is 859.6x784 at scale 0.7. For
        // 1920x1080 the height ratio is 1064/1120 = 0.95, which gives about 1166.6x1064.
        double scale = Math.Min(
            1,
            Math.Min(
                availableWidth / DesignWidth,
                availableHeight / DesignHeight));

        return new ResponsiveWindowSize(
            DesignWidth * scale,
            DesignHeight * scale,
            scale);
    }
}
