/*
 * An immutable value holding a window's width, height and scale factor.
 */
namespace App.Startup;

internal readonly record struct ResponsiveWindowSize(
    double Width,
    double Height,
    double Scale);
