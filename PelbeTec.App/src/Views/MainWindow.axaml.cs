using Avalonia.Controls;
using PelbeTec.App.Services;
using PelbeTec.App.ViewModels;

namespace PelbeTec.App.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    public MainWindow(TestBankViewModel vm) : this()
    {
        Content = new TestBankView(vm);
        Opened += OnOpened;
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        Opened -= OnOpened;
        // Toasts need a host window; the update check runs once the window is up (outside a
        // Velopack install it only logs).
        ToastService.AttachTo(this);
        await UpdateService.CheckAsync(this);
    }
}
