/*
 * Pairs a flight id with a label that raises change notices, so the dialog updates when the label
 * is rebuilt.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

/// <summary>One selectable flight in the screenshot dialog.</summary>
public sealed class ScreenshotFlight : ObservableObject
{
    string _label;
    public ScreenshotFlight(Guid id, string label)
    {
        _label = label;
        Id = id;
    }

    public Guid Id { get; }
    public string Label { get => _label; set => SetProperty(ref _label, value); }
}
