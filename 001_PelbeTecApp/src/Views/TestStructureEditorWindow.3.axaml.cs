using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using PelbeTec.App.Localization;
using System;

namespace PelbeTec.App.Views
{
    public partial class TestStructureEditorWindow : Window
    {
        private const string DangerBrushKey = "Brush.Danger";
        private const string GhostClass = "ghost";

        private const string ArrowUpIconData = "M4 12L5.41 13.41L11 7.83V20H13V7.83L18.59 13.42L20 12L12 4L4 12Z";
        private const string ArrowDownIconData = "M4 12L5.41 10.59L11 16.17V4H13V16.17L18.59 10.58L20 12L12 20L4 12Z";
        private const string CloseIconData = "M18.3 5.71L16.89 4.3L12 9.17L7.11 4.3L5.7 5.71L10.59 10.6L5.7 15.49L7.11 16.9L12 12.03L16.89 16.9L18.3 15.49L13.41 10.6L18.3 5.71Z";

        private Control BuildAllocationErrorIcon(IServiceProvider serviceProvider)
        {
            var icon = new TextBlock
            {
                Text = "⚠",
                FontSize = 14.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Visibility follows the row's error flag through property-change notification, so the
            // mark appears and hides as the row becomes invalid or valid again.
            var visibility = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.AllocationRowErrorProperty(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            icon.Bind(Visual.IsVisibleProperty, visibility.ProvideValue(serviceProvider));
            // The brush is looked up as a resource observable, so a theme change that replaces the
            // resource recolors the mark without rebuilding the row.
            icon.Bind(TextBlock.ForegroundProperty, icon.GetResourceObservable(DangerBrushKey));
            SetTip(icon, new TExtension("editor_alloc_row_error_tip").ProvideValue(serviceProvider));
            return icon;
        }

        private Control BuildAllocationIconButtons(IServiceProvider serviceProvider)
        {
            StackPanel panel = CreateRowPanel();

            Button up = CreateGhostButton(32.0, "tip_move_alloc_up", OnAllocationRowUp, serviceProvider);
            up.Content = CreateIcon(14.0, ArrowUpIconData);
            panel.Children.Add(up);

            Button down = CreateGhostButton(32.0, "tip_move_alloc_down", OnAllocationRowDown, serviceProvider);
            down.Content = CreateIcon(14.0, ArrowDownIconData);
            panel.Children.Add(down);

            // The remove button is narrower (28) with a smaller 12 icon than the 32-wide move
            // buttons, so the close mark is visually lighter.
            Button remove = CreateGhostButton(28.0, "editor_btn_remove_allocation", OnAllocationRowRemove, serviceProvider);
            MarkDanger(remove);
            remove.Content = CreateIcon(12.0, CloseIconData);
            panel.Children.Add(remove);

            return panel;
        }

        private Control BuildSectionButtons(IServiceProvider serviceProvider)
        {
            StackPanel panel = CreateRowPanel();

            Button up = CreateGhostButton(32.0, "tip_move_section_up", OnSectionRowUp, serviceProvider);
            up.Content = "↑";
            panel.Children.Add(up);

            Button down = CreateGhostButton(32.0, "tip_move_section_down", OnSectionRowDown, serviceProvider);
            down.Content = "↓";
            panel.Children.Add(down);

            Button remove = CreateGhostButton(32.0, "editor_btn_section_remove", OnSectionRowRemove, serviceProvider);
            remove.Content = "✕";
            MarkDanger(remove);
            panel.Children.Add(remove);

            return panel;
        }

        /// <summary>
        /// Same actions and tooltip keys as the icon variant, but with text arrows and a uniform
        /// width of 32.
        /// </summary>
        private Control BuildAllocationTextButtons(IServiceProvider serviceProvider)
        {
            StackPanel panel = CreateRowPanel();

            Button up = CreateGhostButton(32.0, "tip_move_alloc_up", OnAllocationRowUp, serviceProvider);
            up.Content = "↑";
            panel.Children.Add(up);

            Button down = CreateGhostButton(32.0, "tip_move_alloc_down", OnAllocationRowDown, serviceProvider);
            down.Content = "↓";
            panel.Children.Add(down);

            Button remove = CreateGhostButton(32.0, "editor_btn_remove_allocation", OnAllocationRowRemove, serviceProvider);
            remove.Content = "✕";
            MarkDanger(remove);
            panel.Children.Add(remove);

            return panel;
        }

        private static Control BuildWrapItemsPanel()
        {
            return new WrapPanel();
        }

        private static StackPanel CreateRowPanel()
        {
            // Spacing of 2 keeps the three 26-tall buttons tight; centering keeps them aligned in
            // a taller cell.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2.0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Every row button is 26 tall with no padding so icons and glyphs fill a narrow cell; only
        /// the width varies per button.
        /// </summary>
        private static Button CreateGhostButton(double width, string tipKey, EventHandler<RoutedEventArgs> onClick, IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                Width = width,
                Height = 26.0,
                Padding = new Thickness(0.0)
            };
            // The "ghost" style class is what the window's styles target; without it the button
            // gets the default look.
            button.Classes.Add(GhostClass);
            SetTip(button, new TExtension(tipKey).ProvideValue(serviceProvider));
            // The handler is attached per button and never detached, so it lives as long as the
            // button does.
            button.Click += onClick;
            return button;
        }

        private static PathIcon CreateIcon(double size, string data)
        {
            return new PathIcon
            {
                Width = size,
                Height = size,
                Data = Geometry.Parse(data)
            };
        }

        private static void MarkDanger(Button button)
        {
            // Same resource observable as the error mark, so remove buttons share the danger color
            // and follow theme changes.
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable(DangerBrushKey));
        }

        private static void SetTip(Control control, object tip)
        {
            // ProvideValue may yield a binding for a localized string, which must be bound so the
            // tooltip follows language changes; anything else is set once as a plain value.
            if (tip is IBinding binding)
            {
                control.Bind(ToolTip.TipProperty, binding);
            }
            else
            {
                ToolTip.SetTip(control, tip);
            }
        }
    }
}
