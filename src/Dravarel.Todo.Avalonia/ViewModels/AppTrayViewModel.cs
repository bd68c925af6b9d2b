/*
 * Turns the two callbacks App supplies into relay commands for the tray icon and its menu. The
 * tooltip text is fixed at construction.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dravarel.Todo.Avalonia.ViewModels;

public sealed class AppTrayViewModel : ObservableObject
{
    private readonly Action _showMainWindow;
    private readonly Action _exitApplication;

    public AppTrayViewModel(string trayTooltipText, Action showMainWindow, Action exitApplication)
    {
        TrayTooltipText = trayTooltipText;
        _showMainWindow = showMainWindow;
        _exitApplication = exitApplication;

        ShowMainWindowCommand = new RelayCommand(_showMainWindow);
        ExitApplicationCommand = new RelayCommand(_exitApplication);
    }

    public string TrayTooltipText { get; }

    public IRelayCommand ShowMainWindowCommand { get; }

    public IRelayCommand ExitApplicationCommand { get; }
}
