/*
 * Supplies the shared WPF binding support used by the models and views. Derived models call
 * SetProperty in their setters, so PropertyChanged is raised only when a stored value actually
 * changes. Commands wrap plain delegates. MediaType values are turned into on-screen labels and
 * parsed back from them. File paths are sorted into video or image media by lowercase extension.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ArtNetMediaBridge.Models;

namespace ArtNetMediaBridge.Helpers;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Values are compared with EqualityComparer&lt;T&gt;.Default, so reference types that don't
    /// override Equals are compared by reference. The method returns true only when the field was
    /// replaced and the event raised. Callers use that result to also announce the computed
    /// properties that depend on the field.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
    /// <summary>
    /// Lets derived classes raise the event for computed properties that have no backing field of
    /// their own.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;
    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// When no predicate was supplied, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    /// <summary>
    /// CanExecuteChanged fires only when this method is called, so owners must call it whenever the
    /// predicate's inputs change.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class MediaTypeDisplayConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a MediaType, including null, becomes an empty string. An undefined
    /// enum value falls through to its own ToString.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is MediaType type ? type switch
        {
            MediaType.Audio => "Áudio",
            MediaType.Video => "Vídeo/Imagem",
            MediaType.Text => "Texto",
            MediaType.Screen => "Tela",
            _ => value.ToString() ?? string.Empty
        } : string.Empty;

    /// <summary>
    /// Accepts the labels produced by Convert and also some alternative spellings, after trimming,
    /// so " Tela " gives Screen. Unknown text returns Binding.DoNothing, which leaves the source
    /// value unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is MediaType type)
        {
            return type;
        }

        var text = value?.ToString()?.Trim() ?? string.Empty;
        return text switch
        {
            "Áudio" or "Audio" => MediaType.Audio,
            "Vídeo" or "Video" or "Imagem" or "Vídeo/Imagem" or "Video/Image" => MediaType.Video,
            "Texto" or "Text" => MediaType.Text,
            "Screen" or "Tela" or "Texto/Tela" => MediaType.Screen,
            _ => Binding.DoNothing
        };
    }
}

public static class MediaFileHelper
{
    /// <summary>
    /// Extensions keep their leading dot and are lowercased before the check, so "CLIP.MP4" counts
    /// as video. A null or blank path gives an empty extension and returns false.
    /// </summary>
    public static bool IsVideoFile(string? path)
    {
        var ext = GetExtension(path);
        return ext is ".mp4" or ".wmv" or ".avi" or ".mov" or ".mkv";
    }

    public static bool IsImageFile(string? path)
    {
        var ext = GetExtension(path);
        return ext is ".jpg" or ".png" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff" or ".webp";
    }

    public static bool IsVisualFile(string? path) => IsVideoFile(path) || IsImageFile(path);

    /// <summary>
    /// Path.GetExtension takes only the last dot segment, so "show.final.png" yields ".png".
    /// </summary>
    private static string GetExtension(string? path)
        => string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetExtension(path).ToLowerInvariant();
}
