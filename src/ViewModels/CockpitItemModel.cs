/*
 * Two immutable records compared by value and built positionally from strings.
 */
namespace ValdaTec.ViewModels;

/// <summary>
/// On defaults to null, giving three states: true, false or unset.
/// </summary>
public sealed record CockpitItemModel(string Name, string State, bool? On = null, bool Warn = false);

public sealed record ExtraDeviationModel(string Key, string Text, string Chip);
