using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using PelbeTec.App.Localization;
using PelbeTec.App.ViewModels;

namespace PelbeTec.App.Views;

public partial class TestBankView : UserControl
{
    /// <summary>路径树组行模板：文件夹图标、组名，以及带弹出菜单的「⋯」操作按钮。</summary>
    private Control BuildGroupRow(IServiceProvider serviceProvider)
    {
        var border = new Border();
        border.BindClass("drop-into", new ReflectionBinding("IsDropInto"), null);
        border.BindClass("drop-before", new ReflectionBinding("IsDropBefore"), null);
        border.BindClass("drop-after", new ReflectionBinding("IsDropAfter"), null);
        border.BorderThickness = new Thickness(1);
        // The transparent brush keeps the 1px border in place in every state, so a drop highlight
        // can recolour it without shifting the row's layout.
        border.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
        border.CornerRadius = new CornerRadius(3);
        // The negative margin cancels the padding, so the text lines up with other rows while the
        // highlight reaches 4px past each side.
        border.Margin = new Thickness(-4, 0, -4, 0);
        border.Padding = new Thickness(4, 1, 4, 1);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            MinHeight = 22,
        };
        border.Child = grid;

        // 文件夹图标随所在树节点的展开状态切换
        var icon = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(icon, 0);
        // The icon follows the enclosing TreeViewItem's IsExpanded, not a property of the group
        // item.
        icon.Bind(TextBlock.TextProperty, new ReflectionBinding("IsExpanded")
        {
            RelativeSource = Ancestor<TreeViewItem>(),
            Converter = FolderIconConverter.Instance,
        });
        grid.Children.Add(icon);

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Name"));
        grid.Children.Add(name);

        var actions = new Button
        {
            Content = "⋯",
            Padding = new Thickness(6, 0, 6, 0),
            MinHeight = 20,
            MinWidth = 0,
            Margin = new Thickness(8, 0, 0, 0),
        };
        actions.Classes.Add("ghost");
        actions.Classes.Add("row-actions");
        Grid.SetColumn(actions, 2);
        // The handler is added for both direct and bubbled routing, so it runs for a click raised
        // on the button itself and for one that bubbles up from its content.
        actions.AddHandler(Button.ClickEvent, OnGroupRowActionsClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        SetDynamic(actions, ToolTip.TipProperty, new TExtension("tip_bank_groups_panel").ProvideValue(serviceProvider));
        // Rows whose Id is null or empty get no actions button.
        actions.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Id")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });

        var menu = new MenuFlyout();
        menu.Items.Add(CreateGroupMenuItem("group_btn_add_child", "AddChildGroupCommand", true, serviceProvider));
        menu.Items.Add(CreateGroupMenuItem("group_btn_rename", "RenameGroupCommand", true, serviceProvider));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateGroupMenuItem("group_btn_move_up", "MoveGroupUpCommand", false, serviceProvider));
        menu.Items.Add(CreateGroupMenuItem("group_btn_move_down", "MoveGroupDownCommand", false, serviceProvider));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateGroupMenuItem("group_btn_delete", "DeleteGroupCommand", true, serviceProvider));
        actions.Flyout = menu;
        grid.Children.Add(actions);

        return border;
    }

    /// <summary>菜单项的命令取自所在 TreeView 的 DataContext；需要时把所在窗口作为命令参数。</summary>
    private static MenuItem CreateGroupMenuItem(string headerKey, string commandName, bool passWindow, IServiceProvider serviceProvider)
    {
        var item = new MenuItem();
        SetDynamic(item, HeaderedSelectingItemsControl.HeaderProperty, new TExtension(headerKey).ProvideValue(serviceProvider));
        // The row's DataContext is the group item, so commands come from the TreeView's
        // DataContext. The group is not passed as a parameter here.
        item.Bind(MenuItem.CommandProperty, new ReflectionBinding("DataContext." + commandName)
        {
            RelativeSource = Ancestor<TreeView>(),
        });
        if (passWindow)
        {
            // A binding with no path yields the ancestor Window itself as the command parameter.
            item.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding
            {
                RelativeSource = Ancestor<Window>(),
            });
        }
        return item;
    }

    /// <summary>
    /// The search follows the logical tree because the flyout's items are shown in a popup outside
    /// the window's visual tree, where a visual search would not reach the TreeView or the Window.
    /// </summary>
    private static RelativeSource Ancestor<T>() =>
        new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(T), Tree = TreeType.Logical };

    private static void SetDynamic(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // The localization extension may return a binding or a plain value. A binding is attached
        // so the text can follow later changes, and anything else is set once.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
