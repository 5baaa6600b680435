using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PelbeTec.App.Localization;
using PelbeTec.App.Models;
using PelbeTec.App.Services;
using PelbeTec.App.ViewModels;
using PelbeTec.Legacy;

namespace PelbeTec.App.Views;

public partial class TestStructureEditorWindow : Window
{
    private class WindowXamlBuilders
    {
        public static object BuildTextBlockRoot(IServiceProvider serviceProvider)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            // An empty binding targets the DataContext itself, so each item is shown as its own
            // text.
            text.Bind(TextBlock.TextProperty, new Binding());
            BindResource(text, TextBlock.ForegroundProperty, "Brush.Text1");
            return text;
        }

        public static object BuildTextBlockRootAlt(IServiceProvider serviceProvider)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            text.Bind(TextBlock.TextProperty, new Binding());
            BindResource(text, TextBlock.ForegroundProperty, "Brush.Text1");
            return text;
        }

        public static object BuildSectionCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            card.Classes.Add("sectionCard");
            // The "error" class follows HasError, so styles can restyle an invalid allocation row
            // without extra code here.
            card.BindClass("error", new Binding("HasError"), null);
            BindResource(card, Border.BorderBrushProperty, "Brush.Border");
            BindResource(card, Border.BackgroundProperty, "Brush.Surface2");

            // The first column matches the 4-pixel error bar, the middle one takes the remaining
            // width for the header, and the last sizes to the points.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("4,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 8,
                RowSpacing = 5
            };
            card.Child = grid;

            var errorBar = new Border
            {
                Width = 4,
                CornerRadius = new CornerRadius(2)
            };
            grid.Children.Add(errorBar);
            Grid.SetRow(errorBar, 0);
            // Spanning both rows lets the bar mark the whole card height.
            Grid.SetRowSpan(errorBar, 2);
            Grid.SetColumn(errorBar, 0);
            errorBar.Classes.Add("errorBar");
            errorBar.BindClass("error", new Binding("HasError"), null);
            BindResource(errorBar, Border.BackgroundProperty, "Brush.Accent");

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            grid.Children.Add(header);
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 1);

            var warning = new TextBlock
            {
                Text = "⚠",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(warning);
            // The warning marker and its tooltip appear only while HasError is true.
            warning.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            BindResource(warning, TextBlock.ForegroundProperty, "Brush.Danger");
            SetLocalized(warning, ToolTip.TipProperty, "editor_alloc_row_error_tip", serviceProvider);

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            header.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));

            var points = new TextBlock
            {
                MinWidth = 42,
                TextAlignment = TextAlignment.Right,
                FontWeight = FontWeight.SemiBold
            };
            grid.Children.Add(points);
            Grid.SetRow(points, 0);
            Grid.SetColumn(points, 2);
            points.Bind(TextBlock.TextProperty, new Binding("AllocatedScore"));

            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            grid.Children.Add(details);
            Grid.SetRow(details, 1);
            Grid.SetColumn(details, 1);
            // Spanning two columns gives the score line the full width under the header and
            // points.
            Grid.SetColumnSpan(details, 2);

            var scoreCaption = new TextBlock();
            details.Children.Add(scoreCaption);
            scoreCaption.Classes.Add("caption");
            SetLocalized(scoreCaption, TextBlock.TextProperty, "editor_col_section_score", serviceProvider);

            var scoreValue = new TextBlock();
            details.Children.Add(scoreValue);
            scoreValue.Classes.Add("caption");
            scoreValue.Bind(TextBlock.TextProperty, new Binding("SectionScoreText"));

            return card;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // Binding to the resource observable rather than reading the resource once keeps the
            // brush updated when the theme or resource lookup changes.
            control.Bind(property, control.GetResourceObservable(key));
        }

        private static void SetLocalized(Control control, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // The localization extension may return a binding, which keeps the text live when the
            // language changes, or a fixed value; both cases are applied.
            var value = new TExtension(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
                control.Bind(property, binding);
            else
                control.SetValue(property, value);
        }
    }
}
