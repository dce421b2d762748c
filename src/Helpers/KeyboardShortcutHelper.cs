/*
 * Translates between WPF Key values and the key names stored as shortcuts. Only letters, top-row
 * and numpad digits, F1–F24, Space and a fixed set of punctuation keys survive normalization.
 * Every other key becomes an empty string, which means no shortcut. Stored names are parsed
 * case-insensitively and normalized again before being compared with a pressed key. Display names
 * turn digits and punctuation into short labels, with "--" for none.
 */
using System;
using System.Windows.Input;

namespace ArtNetMediaBridge.Helpers;

public static class KeyboardShortcutHelper
{
    public static bool IsResetAllShortcut(KeyEventArgs e)
    {
        // The modifier check reads Keyboard.Modifiers, the live keyboard state, rather than
        // anything carried in e.
        Key key = GetActualKey(e);
        return key == Key.D && Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
    }
    public static Key GetActualKey(KeyEventArgs e)
    {
        // WPF reports Key.System when Alt is involved and Key.ImeProcessed when an IME consumed
        // the keystroke. Unwrapping both gives the physical key that was pressed.
        return e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
    }

    public static bool IsAssignableShortcutKey(Key key)
        => (key >= Key.A && key <= Key.Z)
        || (key >= Key.D0 && key <= Key.D9)
        || (key >= Key.NumPad0 && key <= Key.NumPad9)
        || (key >= Key.F1 && key <= Key.F24)
        || key is Key.Space
            or Key.OemPlus
            or Key.OemComma
            or Key.OemMinus
            or Key.OemPeriod
            or Key.OemSemicolon
            or Key.OemQuestion
            or Key.OemOpenBrackets
            or Key.OemBackslash
            or Key.OemCloseBrackets
            or Key.OemQuotes
            or Key.OemPipe;

    public static string Normalize(Key key)
        => IsAssignableShortcutKey(key) ? key.ToString() : string.Empty;

    public static string Normalize(string? keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName))
        {
            return string.Empty;
        }

        // Enum.TryParse also accepts numeric strings. Such a string parses to whichever Key has
        // that value and then passes the same assignable-key filter.
        return Enum.TryParse<Key>(keyName.Trim(), true, out var key)
            ? Normalize(key)
            : string.Empty;
    }

    public static bool Matches(string? configuredKey, Key pressedKey)
    {
        string normalizedConfigured = Normalize(configuredKey);
        // An empty or invalid configuration never matches. Without this guard, an unassignable
        // pressed key, which also normalizes to empty, would match it.
        return !string.IsNullOrWhiteSpace(normalizedConfigured)
            && string.Equals(normalizedConfigured, Normalize(pressedKey), StringComparison.OrdinalIgnoreCase);
    }

    public static string GetDisplayName(string? keyName)
    {
        string normalized = Normalize(keyName);
        return string.IsNullOrWhiteSpace(normalized)
            ? "--"
            : Enum.TryParse<Key>(normalized, out var key)
                ? GetDisplayName(key)
                : normalized;
    }

    /// <summary>
    /// Digit keys are shown by their offset from the first key of their range, so D7 becomes "7"
    /// and NumPad3 becomes "Num 3".
    /// </summary>
    public static string GetDisplayName(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => $"Num {(int)key - (int)Key.NumPad0}",
        Key.Space => "Espaço",
        Key.OemPlus => "+",
        Key.OemMinus => "-",
        Key.OemComma => ",",
        Key.OemPeriod => ".",
        Key.OemSemicolon => ";",
        Key.OemQuestion => "/",
        Key.OemOpenBrackets => "[",
        Key.OemBackslash => "\\",
        Key.OemCloseBrackets => "]",
        Key.OemQuotes => "'",
        Key.OemPipe => "\\",
        _ => key.ToString()
    };
}
