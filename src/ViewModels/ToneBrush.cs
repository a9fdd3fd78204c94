using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using Application = Avalonia.Application;
using Brushes = Avalonia.Media.Brushes;

namespace ValdaTec.ViewModels;

// Maps a semantic `Tone` to the matching theme brush. The brush handed out
// is a live copy of the current theme's resource, recolored in place when
// the theme variant changes.
//
// Returns IBrush so callers can bind Avalonia.Controls.TemplatedControl.Foreground
// or Avalonia.Controls.Shapes.Path.Fill without further adaptation.
public sealed class ToneBrush : IValueConverter {
	public static readonly ToneBrush Instance = new();

	// Per-tone mutable SolidColorBrush the bindings hold onto. On a theme
	// switch the cached instance's Color is updated in place (see Recolor)
	// and every binding already pointing at it repaints.
	private static readonly Dictionary<string, SolidColorBrush> Live = new();
	/// <summary>
	/// Only this Application's theme changes are followed; null until a brush is handed out while
	/// an Application exists.
	/// </summary>
	private static Application? _watched;

	private static string Key(Tone tone) => tone switch {
		Tone.Secondary => "BrushTextSecondary",
		Tone.Tertiary => "BrushTextTertiary",
		Tone.Muted => "BrushTextMuted",
		Tone.Faint => "BrushTextFaint",
		Tone.Accent => "BrushAccent",
		Tone.Success => "BrushSuccess",
		Tone.Warning => "BrushWarning",
		Tone.Error => "BrushError",
		_ => "BrushText",
	};

	// A live, bindable brush for the tone, recolored on theme change. Falls
	// back to the raw brush if the resource isn't a SolidColorBrush or there's
	// no Application yet (design-time).
	public static IBrush Of(Tone tone) {
		var key = Key(tone);
		// Non-solid or unresolved resources can't be recolored in place, so they are returned
		// directly and never cached.
		if (Res(key) is not ISolidColorBrush src) return Res(key);
		// One brush per resource key; later calls for the same tone return the same instance, so
		// all bindings share it.
		if (!Live.TryGetValue(key, out var dest)) Live[key] = dest = new SolidColorBrush(src.Color, src.Opacity);
		Watch();
		return dest;
	}

	// Subscribe once per Application; a previous Application's subscription
	// is dropped before the new one is attached.
	private static void Watch() {
		var app = Application.Current;
		if (app == null || app == _watched) return;
		// Detach from the old Application so it no longer recolors the shared brushes.
		if (_watched != null) _watched.ActualThemeVariantChanged -= Recolor;
		_watched = app;
		app.ActualThemeVariantChanged += Recolor;
		// Push current theme colors into brushes cached before this Application existed, so they
		// don't keep stale colors.
		Recolor(null, EventArgs.Empty);
	}

	private static void Recolor(object? sender, EventArgs e) {
		// Keys whose resource is not a solid brush in the new theme keep their previous color.
		foreach (var (key, dest) in Live)
			if (Res(key) is ISolidColorBrush src) { dest.Color = src.Color; dest.Opacity = src.Opacity; }
	}

	// A theme brush resource by key, or transparent if unresolved (no
	// Application yet, e.g. design-time).
	public static IBrush Res(string key) =>
		Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var o) == true && o is IBrush b ? b : Brushes.Transparent;

	public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) {
		// A null or non-Tone value falls back to the default text brush.
		var tone = value is Tone t ? t : Tone.Text;
		return Of(tone);
	}

	/// <summary>
	/// One-way only; a two-way binding throws here.
	/// </summary>
	public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
