/*
 * Exposes the font files embedded under Assets/Fonts as the fonts:Inter Variable collection.
 */
using Avalonia.Media.Fonts;

namespace LanvaRen.Avalonia.Utils;

public sealed class InterFontCollection() : EmbeddedFontCollection(
    new Uri("fonts:Inter Variable", UriKind.Absolute),
    new Uri("avares://LanvaRen.Avalonia/Assets/Fonts", UriKind.Absolute));
