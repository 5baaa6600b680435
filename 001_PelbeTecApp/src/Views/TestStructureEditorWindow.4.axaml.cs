using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using PelbeTec.App.ViewModels;

namespace PelbeTec.App.Views;

public partial class TestStructureEditorWindow : Window
{
    public TestStructureEditorWindow(TestStructureEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// DataContext stays unset, so bindings resolve nothing until one is assigned.
    /// </summary>
    public TestStructureEditorWindow()
    {
        InitializeComponent();
    }

    private class WindowXamlBuilders
    {
        public static Control BuildCellEditor()
        {
            var textBox = new TextBox
            {
                Width = 100,
                Margin = new Thickness(3, 3, 3, 3)
            };
            // Text binds two-way by default, so edits write back to Value.
            textBox.Bind(TextBox.TextProperty, new Binding("Value"));
            return textBox;
        }

        public static Control BuildCellText()
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            // An empty path binds to the DataContext itself, not to a member of it.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            // Observing the resource lets the text colour follow theme changes.
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("Brush.Text1"));
            return textBlock;
        }
    }
}
