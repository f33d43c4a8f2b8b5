using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dalrenor.Core.Models;

namespace Dalrenor.App.ViewModels;

/// <summary>
/// One cell of the caption animation gallery: its preset token, its group, and the states that
/// decide whether its preview animates.
/// </summary>
public sealed class CaptionPresetItem : INotifyPropertyChanged
{
    private bool _isLive;
    private bool _isSelected;
    private bool _isPointerOver;
    private bool _isFocused;

    public CaptionPresetItem(string preset, string group)
    {
        Preset = preset;
        Group = group;
        DisplayName = TextAnimation.DisplayName(preset);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Preset { get; }

    /// <summary>"Per line" or "Per word".</summary>
    public string Group { get; }

    public string DisplayName { get; }

    public bool IsLive { get => _isLive; set => Set(ref _isLive, value); }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public bool IsPointerOver { get => _isPointerOver; set => Set(ref _isPointerOver, value); }

    public bool IsFocused { get => _isFocused; set => Set(ref _isFocused, value); }

    public bool ShouldAnimate => TextAnimation.GalleryCellAnimates(Preset, IsLive, IsSelected, IsPointerOver, IsFocused);

    /// <summary>The gallery's cells: the per-line presets, then the per-word ones.</summary>
    public static IReadOnlyList<CaptionPresetItem> FromGalleryLists() =>
    [
        .. TextAnimation.GalleryPerLine.Select(p => new CaptionPresetItem(p, "Per line")),
        .. TextAnimation.GalleryPerWord.Select(p => new CaptionPresetItem(p, "Per word")),
    ];

    private void Set(ref bool field, bool value, [CallerMemberName] string? name = null)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Every state feeds ShouldAnimate, so it changes with each of them.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShouldAnimate)));
    }
}
