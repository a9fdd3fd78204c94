/*
 * Holds one screenshot's thumbnail, capture time and selection for the dialog list.
 * DecodeThumbnail can run on a worker thread, and its result is passed to the constructor. From
 * then on the choice owns the bitmap and frees it on Dispose. Selection changes pass through a
 * gate supplied by the caller, which is notified afterwards.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

/// <summary>One screenshot and its selection state.</summary>
public sealed class ScreenshotChoice : ObservableObject, IDisposable
{
    bool _selected;
    readonly Func<bool> _maySelect;
    readonly Action _changed;

    /// <summary>Everything about a shot that must be read <b>off</b> the UI thread, decoded
    /// once at load.</summary>
    internal sealed record Thumbnail(Avalonia.Media.Imaging.Bitmap Image, string Time);

    internal static Thumbnail DecodeThumbnail(string path)
    {
        // Uses the file's creation time, formatted invariantly as hours, minutes and seconds.
        string time = File.GetCreationTime(path).ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        using var file = File.OpenRead(path);
        // Width only: this wants a thumbnail.
        return new Thumbnail(Avalonia.Media.Imaging.Bitmap.DecodeToWidth(file, 320,
            Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality), time);
    }

    public Guid Id { get; }

    public Bitmap Image { get; }

    /// <summary>When the file was taken.</summary>
    public string Time { get; }

    public bool Locked { get; }

    public bool Selected
    {
        get => _selected;
        set
        {
            // Locked choices ignore every change, and setting the current value does nothing.
            if (value == _selected || Locked) return;
            // Only selecting is gated; on refusal a change notice still fires so bound controls
            // re-read the unchanged value.
            if (value && !_maySelect()) { OnPropertyChanged(); return; }
            // The callback runs only when the stored value actually changed.
            if (SetProperty(ref _selected, value)) _changed();
        }
    }

    internal ScreenshotChoice(Guid id, string path, bool selected, bool locked,
        Func<bool> maySelect, Action changed) : this(id, DecodeThumbnail(path),
        selected, locked, maySelect, changed)
    { }

    internal ScreenshotChoice(Guid id, Thumbnail thumbnail, bool selected, bool locked,
        Func<bool> maySelect, Action changed)
    {
        Id = id;
        _selected = selected;
        Locked = locked;
        _maySelect = maySelect;
        _changed = changed;
        Time = thumbnail.Time;
        Image = thumbnail.Image;
    }

    public void Dispose()
    {
        Image.Dispose();
    }
}
