/*
 * Common base for view models; ViewLocator matches only its subclasses.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dravarel.Todo.Avalonia.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
