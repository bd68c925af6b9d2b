/*
 * View model exposing a constant greeting string for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dravarel.Todo.Avalonia.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    public string Greeting { get; } = "Welcome to Avalonia!";
}
