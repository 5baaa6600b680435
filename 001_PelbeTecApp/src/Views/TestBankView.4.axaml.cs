using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PelbeTec.App.ViewModels;
using PelbeTec.Core.Models;

namespace PelbeTec.App.Views;

public partial class TestBankView : UserControl
{
    private enum DropZone { Into, Before, After }

    public TestBankView()
    {
        InitializeComponent();

        // Ctrl+A trong ô Markdown: chọn toàn bộ nội dung
        TxtMarkdown.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing lets this handler see Ctrl+A before the TextBox does; marking it
            // handled stops the built-in key handling from also acting on it.
            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.A)
            {
                TxtMarkdown.SelectAll();
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }
}
