using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PelbeTec.App.Localization;
using PelbeTec.App.ViewModels;
using PelbeTec.Core.Models;

namespace PelbeTec.App.Views;

public partial class TestBankView : UserControl
{
    /// <summary>
    /// The whole view tree is built in code instead of markup, so named elements and bindings must
    /// be wired up by hand. Every Build* helper pulls its values from the view's DataContext
    /// through reflection bindings by property name, so renaming a view-model member breaks the
    /// binding without a compile error.
    /// </summary>
    private static void BuildLayout(IServiceProvider services, TestBankView view)
    {
        // This scope backs the "GroupTreeView" and "PartsGrid" lookups and the ElementName =
        // "Root" bindings in the select-all header. Those header bindings resolve against this
        // scope, so every name must be registered in it.
        var scope = new NameScope();
        view.Name = "Root";
        scope.Register("Root", view);

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        view.Content = layout;

        layout.Children.Add(BuildHeader(services));
        layout.Children.Add(BuildWarningsBar(services));
        layout.Children.Add(BuildBody(services, view, scope));

        // The scope is attached and completed only after every child has been built and
        // registered. Completing it earlier would make the Register calls made during BuildBody
        // fail.
        NameScope.SetNameScope(view, scope);
        scope.Complete();
    }

    private static Border BuildHeader(IServiceProvider services)
    {
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 8, 14, 8)
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "Brush.Surface2");
        BindResource(header, Border.BorderBrushProperty, "Brush.Border");

        // The column spec is "Auto,*,Auto,Auto,Auto,Auto" and column 1 is never filled. That star
        // column pushes the path panel to the left and the four buttons to the right edge.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto") };
        header.Child = bar;

        var pathPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(pathPanel, 0);
        var pathLabel = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Localize(services, pathLabel, TextBlock.TextProperty, "bank_label_path");
        pathLabel.Classes.Add("muted");
        pathPanel.Children.Add(pathLabel);
        var pathText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // BankFilePath comes from the DataContext, so the text stays empty until a view model with
        // that property is assigned.
        pathText.Bind(TextBlock.TextProperty, new ReflectionBinding("BankFilePath"));
        BindResource(pathText, TextBlock.ForegroundProperty, "Brush.Text1");
        pathPanel.Children.Add(pathText);
        bar.Children.Add(pathPanel);

        var addFile = CommandButton(services, "bank_btn_add_file", "AddFileCommand", true);
        Grid.SetColumn(addFile, 2);
        addFile.MinWidth = 130;
        addFile.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(addFile);

        var save = CommandButton(services, "btn_save", "SaveCommand", false);
        Grid.SetColumn(save, 3);
        save.Classes.Add("accent");
        Localize(services, save, ToolTip.TipProperty, "tip_bank_save");
        save.FontWeight = FontWeight.SemiBold;
        save.MinWidth = 100;
        save.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(save);

        var structures = CommandButton(services, "bank_btn_manage_structures", "ManageStructuresCommand", true);
        Grid.SetColumn(structures, 4);
        structures.Classes.Add("accent");
        Localize(services, structures, ToolTip.TipProperty, "tip_bank_create_test");
        structures.MinWidth = 150;
        structures.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(structures);

        // The overflow button opens its flyout directly and binds no command of its own. Only the
        // restore entry inside the flyout reaches the view model.
        var more = new Button
        {
            Content = "⋯",
            Padding = new Thickness(10, 2, 10, 2),
            MinWidth = 0
        };
        Grid.SetColumn(more, 5);
        more.Classes.Add("ghost");
        Localize(services, more, ToolTip.TipProperty, "tip_bank_more");
        var moreFlyout = new MenuFlyout();
        moreFlyout.Items.Add(MenuEntry(services, "bank_btn_restore", "RestoreCommand", true));
        more.Flyout = moreFlyout;
        bar.Children.Add(more);

        return header;
    }

    private static Border BuildWarningsBar(IServiceProvider services)
    {
        var warnings = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 10, 16, 10)
        };
        Grid.SetRow(warnings, 1);
        BindResource(warnings, Border.BackgroundProperty, "Brush.WarningSubtle");
        BindResource(warnings, Border.BorderBrushProperty, "Brush.Warning");
        // The bar hides itself through HasWarnings rather than an empty Warnings list. The view
        // model must keep the two in step, or an empty bar with only its padding will show.
        warnings.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasWarnings"));

        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildWarningItem(services))
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Warnings"));
        warnings.Child = list;

        return warnings;
    }

    private static Grid BuildBody(IServiceProvider services, TestBankView view, NameScope scope)
    {
        // The first column is a fixed 240 so the splitter has a starting width to resize from. The
        // parts panel takes the rest through "*".
        var body = new Grid
        {
            Margin = new Thickness(14),
            ColumnDefinitions = new ColumnDefinitions("240,Auto,*")
        };
        Grid.SetRow(body, 2);

        body.Children.Add(BuildGroupsPanel(services, scope));

        var splitter = new GridSplitter
        {
            Width = 6,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        };
        Grid.SetColumn(splitter, 1);
        body.Children.Add(splitter);

        body.Children.Add(BuildPartsPanel(services, view, scope));

        return body;
    }

    private static Border BuildGroupsPanel(IServiceProvider services, NameScope scope)
    {
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3)
        };
        Grid.SetColumn(frame, 0);
        BindResource(frame, Border.BorderBrushProperty, "Brush.Border");

        var dock = new DockPanel { LastChildFill = true };
        frame.Child = dock;

        var caption = new Border { Padding = new Thickness(10, 6, 10, 6) };
        DockPanel.SetDock(caption, Dock.Top);
        BindResource(caption, Border.BackgroundProperty, "Brush.Surface2");
        var captionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        caption.Child = captionGrid;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        Localize(services, title, TextBlock.TextProperty, "bank_group_header");
        captionGrid.Children.Add(title);

        var addRoot = CommandButton(services, "group_btn_add_root", "AddRootGroupCommand", true);
        Grid.SetColumn(addRoot, 1);
        addRoot.Classes.Add("ghost");
        addRoot.Padding = new Thickness(8, 2, 8, 2);
        addRoot.MinHeight = 26;
        captionGrid.Children.Add(addRoot);
        dock.Children.Add(caption);

        var tree = new TreeView
        {
            Name = "GroupTreeView",
            Padding = new Thickness(4)
        };
        scope.Register("GroupTreeView", tree);
        tree.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Groups"));
        // The two-way binding lets a click in the tree set SelectedGroup. Setting SelectedGroup
        // from code also moves the tree selection.
        tree.Bind(TreeView.SelectedItemProperty, new ReflectionBinding("SelectedGroup") { Mode = BindingMode.TwoWay });

        // Binding IsExpanded two-way on every item keeps expand state in the node view models. The
        // state then survives when containers are recycled or rebuilt.
        tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, new ReflectionBinding("IsExpanded") { Mode = BindingMode.TwoWay })
            }
        });
        // Row action buttons start hidden and ignore hits, so an invisible button cannot be
        // clicked. The two styles below restore them on hover or selection. Their order matters
        // only where selectors overlap, and both set the same values.
        tree.Styles.Add(RowActionsStyle(x => x.OfType<TreeViewItem>(), 0d, false));
        tree.Styles.Add(RowActionsStyle(x => x.OfType<TreeViewItem>().Class(":pointerover"), 1d, true));
        tree.Styles.Add(RowActionsStyle(x => x.OfType<TreeViewItem>().Class(":selected"), 1d, true));
        // The drop-into, drop-before and drop-after classes are only styled here. Some other code
        // must add and remove them on the node borders during a drag.
        tree.Styles.Add(new Style(x => x.OfType<Border>().Class("drop-into"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.AccentSubtle")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Accent"))
            }
        });
        // drop-before and drop-after draw a 2-pixel accent line on one edge. drop-into tints the
        // whole border instead.
        tree.Styles.Add(new Style(x => x.OfType<Border>().Class("drop-before"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 2, 0, 0)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Accent"))
            }
        });
        tree.Styles.Add(new Style(x => x.OfType<Border>().Class("drop-after"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Accent"))
            }
        });

        tree.ItemTemplate = new FuncTreeDataTemplate<GroupNodeViewModel>(
            (_, _) => BuildGroupNode(services),
            node => node.Children);
        dock.Children.Add(tree);

        return frame;
    }

    /// <summary>
    /// The item parameter lets the same opacity and hit-test pair apply to any row selector, such
    /// as a plain, hovered or selected tree item.
    /// </summary>
    private static Style RowActionsStyle(Func<Selector?, Selector> item, double opacity, bool hitTestVisible) =>
        new(x => item(x).Descendant().OfType<Button>().Class("row-actions"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, opacity),
                new Setter(InputElement.IsHitTestVisibleProperty, hitTestVisible)
            }
        };

    private static Grid BuildPartsPanel(IServiceProvider services, TestBankView view, NameScope scope)
    {
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(panel, 2);

        var caption = new Border
        {
            BorderThickness = new Thickness(1, 1, 1, 0),
            CornerRadius = new CornerRadius(3, 3, 0, 0),
            Padding = new Thickness(10, 6, 10, 6)
        };
        Grid.SetRow(caption, 0);
        BindResource(caption, Border.BackgroundProperty, "Brush.Surface2");
        BindResource(caption, Border.BorderBrushProperty, "Brush.Border");
        // The caption and the grid both hide while IsEmpty is true, and the empty state spanning
        // both rows takes their place.
        caption.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsEmpty"));

        var captionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        caption.Child = captionGrid;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        Localize(services, title, TextBlock.TextProperty, "bank_parts_header");
        captionGrid.Children.Add(title);

        var convert = CommandButton(services, "bank_btn_convert_tools", "ConvertToolsCommand", true);
        Grid.SetColumn(convert, 1);
        convert.Classes.Add("ghost");
        Localize(services, convert, ToolTip.TipProperty, "tip_bank_convert_tools");
        convert.Margin = new Thickness(0, 0, 8, 0);
        captionGrid.Children.Add(convert);

        var skills = CommandButton(services, "bank_btn_manage_skills", "ManageSkillsCommand", true);
        Grid.SetColumn(skills, 2);
        skills.Classes.Add("ghost");
        Localize(services, skills, ToolTip.TipProperty, "tip_bank_manage_skills");
        captionGrid.Children.Add(skills);
        panel.Children.Add(caption);

        // Order matters here. The empty state and the bulk bar are added after the grid, so they
        // draw above it in the shared cells, and the bulk bar floats over the grid's bottom edge.
        panel.Children.Add(BuildPartsGrid(services, view, scope));
        panel.Children.Add(BuildEmptyState(services));
        panel.Children.Add(BuildBulkBar(services));

        return panel;
    }

    private static DataGrid BuildPartsGrid(IServiceProvider services, TestBankView view, NameScope scope)
    {
        var grid = new DataGrid
        {
            Name = "PartsGrid",
            SelectionMode = DataGridSelectionMode.Extended,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            CanUserResizeColumns = true,
            CanUserSortColumns = true
        };
        Grid.SetRow(grid, 1);
        scope.Register("PartsGrid", grid);
        grid.Bind(DataGrid.ItemsSourceProperty, new ReflectionBinding("Parts"));
        // This binding is one-way by default, so picking a row in the grid does not set
        // SelectedPart. Bulk selection goes through the select cells and the view model instead.
        grid.Bind(DataGrid.SelectedItemProperty, new ReflectionBinding("SelectedPart"));
        DragDrop.SetAllowDrop(grid, true);
        // Adding the handler with Direct and Bubble routing means double taps that bubble up from
        // inner cell content also reach OnPartsGridDoubleTapped.
        grid.AddHandler(InputElement.DoubleTappedEvent, view.OnPartsGridDoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsEmpty"));

        var menu = new ContextMenu();
        menu.Items.Add(MenuEntry(services, "bank_btn_edit_part", "EditPartCommand", true));
        menu.Items.Add(MenuEntry(services, "bank_btn_open_file", "OpenFileCommand", false));
        menu.Items.Add(MenuEntry(services, "bank_btn_set_group", "SetGroupCommand", true));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry(services, "tip_move_part_up", "MovePartUpCommand", false));
        menu.Items.Add(MenuEntry(services, "tip_move_part_down", "MovePartDownCommand", false));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry(services, "btn_remove", "RemovePartCommand", true));
        grid.ContextMenu = menu;

        // This is a three-state checkbox so the header can show a partial selection.
        // SelectAllState is expected to be true, false or null.
        var selectAll = new CheckBox
        {
            IsThreeState = true,
            MinWidth = 0,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Localize(services, selectAll, ToolTip.TipProperty, "bank_bulk_select_all");
        // The header is outside the row data context, so it binds through the "Root" element to
        // the view's own DataContext. OneWay keeps a click from writing back to SelectAllState;
        // the command does the toggling.
        selectAll.Bind(ToggleButton.IsCheckedProperty,
            new ReflectionBinding("DataContext.SelectAllState") { ElementName = "Root", Mode = BindingMode.OneWay });
        selectAll.Bind(Button.CommandProperty,
            new ReflectionBinding("DataContext.ToggleSelectAllCommand") { ElementName = "Root" });
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(44),
            CanUserResize = false,
            CanUserReorder = false,
            CanUserSort = false,
            Header = selectAll,
            CellTemplate = new FuncDataTemplate<TestPart>((_, _) => BuildSelectCell(services))
        });

        grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(46),
            CanUserResize = false,
            CanUserSort = false,
            CellTemplate = new FuncDataTemplate<TestPart>((_, _) => BuildReorderCell(services))
        });

        var chapter = new DataGridTemplateColumn
        {
            Width = new DataGridLength(3, DataGridLengthUnitType.Star),
            MinWidth = 240,
            CellTemplate = new FuncDataTemplate<TestPart>((_, _) => BuildChapterCell(services))
        };
        Localize(services, chapter, DataGridColumn.HeaderProperty, "bank_col_chapter");
        grid.Columns.Add(chapter);

        var questionCount = new DataGridTextColumn
        {
            Binding = new ReflectionBinding("QuestionCount"),
            Width = new DataGridLength(100),
            MinWidth = 90,
            IsReadOnly = true
        };
        Localize(services, questionCount, DataGridColumn.HeaderProperty, "bank_col_question_count");
        grid.Columns.Add(questionCount);

        return grid;
    }

    private static Border BuildEmptyState(IServiceProvider services)
    {
        var empty = new Border { BorderThickness = new Thickness(1) };
        // The empty state spans both rows so it also covers the hidden caption's slot and fills
        // the whole panel.
        Grid.SetRow(empty, 0);
        Grid.SetRowSpan(empty, 2);
        empty.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsEmpty"));
        BindResource(empty, Border.BackgroundProperty, "Brush.Surface2");
        BindResource(empty, Border.BorderBrushProperty, "Brush.Border");
        BindResource(empty, Border.CornerRadiusProperty, "Radius.Card");

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 440,
            Spacing = 14
        };
        empty.Child = stack;

        stack.Children.Add(new TextBlock
        {
            Text = "📚",
            FontSize = 48,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var title = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        title.Classes.Add("h2");
        Localize(services, title, TextBlock.TextProperty, "bank_empty_title");
        stack.Children.Add(title);

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        text.Classes.Add("muted");
        Localize(services, text, TextBlock.TextProperty, "bank_empty_body");
        stack.Children.Add(text);

        var addFile = CommandButton(services, "bank_empty_cta", "AddFileCommand", true);
        addFile.Classes.Add("accent");
        addFile.HorizontalAlignment = HorizontalAlignment.Center;
        addFile.MinWidth = 220;
        addFile.Height = 44;
        addFile.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(addFile);

        var convert = CommandButton(services, "bank_empty_secondary", "ConvertToolsCommand", true);
        convert.Classes.Add("ghost");
        convert.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(convert);

        return empty;
    }

    private static Border BuildBulkBar(IServiceProvider services)
    {
        var bulk = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20),
            Background = new ImmutableSolidColorBrush(0xFF1F2430),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 8, 14, 8),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #50000000")
        };
        // The bar sits in row 1 aligned to the bottom with a 20-pixel margin, so it hovers over
        // the grid instead of taking layout space.
        Grid.SetRow(bulk, 1);
        bulk.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasBulkSelection"));

        // These button styles stay inside the bar and override the theme so its buttons read white
        // on the dark 0xFF1F2430 background.
        bulk.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(Layoutable.HeightProperty, 32d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 4, 12, 4)),
                new Setter(ToolTip.PlacementProperty, PlacementMode.Top)
            }
        });
        // The hover color is set on the template's PART_ContentPresenter, because setting
        // Button.Background alone would be overridden by the theme's pointer-over style.
        bulk.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template()
            .OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x33FFFFFF)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
            }
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        bulk.Child = row;

        var count = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0)
        };
        count.Bind(TextBlock.TextProperty, new ReflectionBinding("BulkSelectionText"));
        row.Children.Add(count);

        row.Children.Add(BulkDivider());

        var edit = CommandButton(services, "bank_btn_edit_part", "BulkEditCommand", true);
        // Edit shows only when exactly one part is selected. The other bulk actions stay visible
        // for any selection.
        edit.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSingleBulkSelection"));
        row.Children.Add(edit);

        var recalculate = CommandButton(services, "bank_btn_recalculate", "RecalculateCommand", false);
        // This IsEnabled binding sits beside the command's CanExecute. The button also turns off
        // while IsBusy is true, even if the command allows running.
        recalculate.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsBusy"));
        Localize(services, recalculate, ToolTip.TipProperty, "tip_bank_recalculate");
        row.Children.Add(recalculate);

        row.Children.Add(CommandButton(services, "bank_btn_set_group", "BulkSetGroupCommand", true));

        var remove = CommandButton(services, "btn_remove", "BulkRemoveCommand", true);
        // This style on the remove button is closer to the button than the bar's style, so on
        // hover its red background wins over the bar's white tint.
        remove.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template()
            .OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFDC2626))
            }
        });
        row.Children.Add(remove);

        row.Children.Add(BulkDivider());

        var clear = new Button
        {
            Content = "✕",
            Padding = new Thickness(8, 4, 8, 4)
        };
        Localize(services, clear, ToolTip.TipProperty, "bank_bulk_clear");
        BindCommand(clear, Button.CommandProperty, "ClearSelectionCommand");
        row.Children.Add(clear);

        return bulk;
    }

    private static Border BulkDivider() => new()
    {
        Width = 1,
        Background = new ImmutableSolidColorBrush(0x44FFFFFF),
        Margin = new Thickness(4, 2, 4, 2)
    };

    /// <summary>
    /// When passWindow is true, the command receives the enclosing Window, such as an owner for
    /// dialogs. The parameter stays null until the view is attached under a Window.
    /// </summary>
    private static Button CommandButton(IServiceProvider services, string contentKey, string commandPath, bool passWindow)
    {
        var button = new Button();
        Localize(services, button, ContentControl.ContentProperty, contentKey);
        BindCommand(button, Button.CommandProperty, commandPath);
        if (passWindow)
            BindWindowParameter(button, Button.CommandParameterProperty);
        return button;
    }

    private static MenuItem MenuEntry(IServiceProvider services, string headerKey, string commandPath, bool passWindow)
    {
        var item = new MenuItem();
        Localize(services, item, HeaderedSelectingItemsControl.HeaderProperty, headerKey);
        BindCommand(item, MenuItem.CommandProperty, commandPath);
        if (passWindow)
            BindWindowParameter(item, MenuItem.CommandParameterProperty);
        return item;
    }

    private static void BindCommand(AvaloniaObject target, AvaloniaProperty commandProperty, string path) =>
        target.Bind(commandProperty, new ReflectionBinding(path));

    // The owning window is passed as the command parameter.
    private static void BindWindowParameter(AvaloniaObject target, AvaloniaProperty parameterProperty) =>
        target.Bind(parameterProperty, new ReflectionBinding
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    private static void Localize(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension may give back a binding, for text that follows the language, or a plain
        // value. Both cases are handled so either can be applied to the target.
        var value = new TExtension(key).ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
