/*
 * Avalonia sign-in window bound to a view model, which is told to stop waiting once the window
 * closes.
 */
using Avalonia.Controls;
using PelbeTec.App.ViewModels;

namespace PelbeTec.App.Views;

public partial class SignInWindow : Window
{
    public SignInWindow() => InitializeComponent();

    /// <summary>
    /// Chaining to this() loads the layout before DataContext is set.
    /// </summary>
    public SignInWindow(SignInViewModel vm) : this()
    {
        DataContext = vm;
        Closed += (_, _) => vm.StopWaiting();
    }
}
