/*
 * Holds the fixed palette as static readonly Color values. The style helpers read these values
 * when they paint controls.
 */
using System.Drawing;

namespace PridaRio.UI;

/// <summary>
/// Design system color tokens.
/// </summary>
public static class DesignColors
{
    // Surfaces (graphite charcoal hierarchy)
    public static readonly Color Surface                  = Color.FromArgb(19, 19, 19);
    /// <summary>
    /// The surfaces form a grey ramp from 10 up to 112. Surface, at 19, sits between Lowest and
    /// Low.
    /// </summary>
    public static readonly Color SurfaceContainerLowest   = Color.FromArgb(10, 10, 10);
    public static readonly Color SurfaceContainerLow      = Color.FromArgb(37, 37, 37);
    public static readonly Color SurfaceContainer         = Color.FromArgb(51, 51, 51);
    public static readonly Color SurfaceContainerHigh     = Color.FromArgb(68, 68, 68);
    public static readonly Color SurfaceContainerHighest  = Color.FromArgb(85, 85, 85);
    public static readonly Color SurfaceBright            = Color.FromArgb(112, 112, 112);

    // Text
    public static readonly Color OnSurface        = Color.FromArgb(245, 244, 239);
    public static readonly Color OnSurfaceVariant = Color.FromArgb(212, 210, 202);

    // Primary / signal-lime
    public static readonly Color PrimaryFixed   = Color.FromArgb(110, 237, 78);
    public static readonly Color SurfaceTint    = Color.FromArgb(50, 209, 71);
    public static readonly Color OnPrimaryFixed = Color.FromArgb(7, 30, 0);
    /// <summary>
    /// Despite the lime group heading, Primary is plain white. Active buttons therefore render
    /// white with OnPrimary text.
    /// </summary>
    public static readonly Color Primary        = Color.White;
    public static readonly Color OnPrimary      = Color.FromArgb(46, 52, 0);

    // Outlines
    public static readonly Color Outline        = Color.FromArgb(145, 146, 124);
    /// <summary>
    /// The darker outline variant has the same olive cast as Outline, at about half the brightness.
    /// </summary>
    public static readonly Color OutlineVariant = Color.FromArgb(70, 72, 53);

    // Secondary / accent
    public static readonly Color SecondaryFixed = Color.FromArgb(209, 230, 240);
}
