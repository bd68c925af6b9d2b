/*
 * Observable hot-key settings for UI binding. Each setter stores the value and raises
 * PropertyChanged only when the new value differs from the current one. The field initializers
 * ("Alt", "X" and enabled) are what JSON deserialization keeps for any property the file leaves
 * out.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dravarel.Todo.Avalonia.Models;

/// <summary>
/// 热键配置
/// </summary>
public sealed class HotKeyConfig : INotifyPropertyChanged
{
    private string _modifiers = "Alt";
    private string _key = "X";
    private bool _isEnabled = true;

    /// <summary>
    /// 修饰键（如 "Control" / "Alt"）
    /// </summary>
    public string Modifiers
    {
        get => _modifiers;
        set
        {
            // Strings compare by value, ordinally, so assigning an equal string raises no event.
            if (_modifiers != value)
            {
                _modifiers = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 按键（如 "S" / "X"）
    /// </summary>
    public string Key
    {
        get => _key;
        set
        {
            if (_key != value)
            {
                _key = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 是否启用热键
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled != value)
            {
                _isEnabled = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, e.g. "Key", so the setters pass no
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
