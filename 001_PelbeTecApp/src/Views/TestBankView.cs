#pragma warning disable 1591
namespace PelbeTec.App.Views {
    using global::System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    
    
    public partial class TestBankView : global::Avalonia.Controls.UserControl {
        
        private partial class ViewClosure {
            
            public static object BuildContent(global::System.IServiceProvider sp) {
                global::Avalonia.Controls.TextBlock item = new global::Avalonia.Controls.TextBlock();
                // With no source given, "Header" is read from the inherited DataContext.
                item.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Header"));
                // Bound to a resource observable instead of read once, so the text colour follows
                // theme changes.
                item.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, global::Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(item, "Brush.Text1"));
                item.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                return item;
            }
        }
    }
}
#pragma warning restore 1591
