/*
 * Builds a test-structure editor window in code and connects it to TestStructureEditorViewModel
 * only through path bindings on DataContext, so the layout exists before any view model does and
 * fills in once one is assigned. BuildLayout stacks a top bar, an options form, section cards, the
 * selected section's allocation grid and a result bar, all made by small factory methods.
 * Localized text comes from TExtension.ProvideValue, applied as a binding or a plain value. Row
 * buttons first select the clicked row and then run a view model command, and grid pickers write
 * back only on user interaction.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PelbeTec.App.Localization;
using PelbeTec.App.Services;
using PelbeTec.App.ViewModels;
using PelbeTec.Core.Models;

namespace PelbeTec.App.Views
{
    public partial class TestStructureEditorWindow : Window
    {
        /// <summary>
        /// The parameterless constructor builds the whole layout and wires the lifecycle events.
        /// Used alone, it leaves DataContext empty, so every path binding resolves to nothing and
        /// the row handlers return early.
        /// </summary>
        public TestStructureEditorWindow()
        {
            // NoServices is static, so it is already set when this first instance call passes it
            // on to BuildLayout.
            InitializeComponent();
            // DataContext is read at event time, not captured here, because the parameterless
            // constructor runs before the other constructor assigns the view model.
            Opened += (_, _) =>
            {
                // Toasts are attached on Opened rather than in the constructor, so they bind to a
                // window that is already shown.
                ToastService.AttachTo(this);
                (DataContext as TestStructureEditorViewModel)?.HandleWindowOpened();
            };
            // Close is forwarded to whatever view model is the DataContext at that moment. If
            // DataContext were replaced after opening, this view model would differ from the one
            // told about Opened.
            Closed += (_, _) =>
            {
                (DataContext as TestStructureEditorViewModel)?.HandleWindowClosed();
            };
        }

        /// <summary>
        /// Chaining to this() builds the layout and hooks the events first. Assigning DataContext
        /// afterwards makes every named binding resolve at once against the given view model.
        /// </summary>
        public TestStructureEditorWindow(TestStructureEditorViewModel vm)
            : this()
        {
            DataContext = vm;
        }

        /// <summary>
        /// Builds the window in code instead of loading markup, passing the empty service container
        /// to every localized value.
        /// </summary>
        private void InitializeComponent()
        {
            BuildLayout(NoServices);
        }

        /// <summary>
        /// Attached only to the allocation grid in BuildSectionEditor. The codes grid and the
        /// options form have no such hook.
        /// </summary>
        private void OnGridCellEditEnded(object sender, DataGridCellEditEndedEventArgs e)
        {
            // Without a view model the finished edit is ignored.
            if (DataContext is TestStructureEditorViewModel vm)
            {
                // Revalidation runs after each committed cell edit, because grid edits change the
                // model without going through a view model command.
                vm.RefreshValidation();
            }
        }

        // ---- Helper that finds the view model for the button handlers ----
        private TestStructureEditorViewModel? Vm => DataContext as TestStructureEditorViewModel;

        // ---- Up / Down / Remove handlers for the structure's sections ----
        private void OnSectionRowUp(object sender, RoutedEventArgs e)
        {
            // The six row handlers share the same steps: resolve the view model and the clicked
            // row, make that row the selection, then run the matching command. Each passes a null
            // parameter except section remove.
            var vm = Vm;
            // The button's DataContext is the grid row item; a click from anything other than a
            // StructureDetail row is ignored.
            var row = (sender as Control)?.DataContext as StructureDetail;
            // A missing view model or a sender without a StructureDetail row ends the click with
            // no effect.
            if (vm is null || row is null) return;

            // The command acts on the selected row rather than a parameter, so the clicked row
            // must become SelectedDetail before the command runs; otherwise a different,
            // previously selected section would move.
            vm.SelectedDetail = row;
            // Example: with section B selected, a click on Up in section D's card first sets
            // SelectedDetail to D, so D moves up and B stays where it is.
            vm.MoveDetailUpCommand.Execute(null);
        }

        /// <summary>
        /// Mirrors OnSectionRowUp but runs MoveDetailDownCommand on the clicked section.
        /// </summary>
        private void OnSectionRowDown(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            // The section list's items are SectionRow objects, but BuildSectionsPanel rebinds the
            // buttons' DataContext to SectionRow.Detail. That is why this cast to StructureDetail
            // matches.
            var row = (sender as Control)?.DataContext as StructureDetail;
            if (vm is null || row is null) return;

            vm.SelectedDetail = row;
            vm.MoveDetailDownCommand.Execute(null);
        }

        /// <summary>
        /// Selects the clicked section before removing it, for the same reason as the move
        /// handlers.
        /// </summary>
        private void OnSectionRowRemove(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as StructureDetail;
            if (vm is null || row is null) return;

            vm.SelectedDetail = row;
            // Unlike the other row commands, this passes the window itself as the command
            // parameter.
            vm.RemoveDetailCommand.Execute(this);
        }

        // ---- Up / Down / Remove handlers for the allocations ----
        private void OnAllocationRowUp(object sender, RoutedEventArgs e)
        {
            // Allocation buttons live in a grid cell template typed for AllocationRow, so the
            // sender's DataContext is the row object itself.
            var vm = Vm;
            var row = (sender as Control)?.DataContext as AllocationRow;
            if (vm is null || row is null) return;

            // As with sections, the clicked row must be selected before the command runs, since
            // the command works on SelectedAllocation.
            vm.SelectedAllocation = row;
            // Example: with allocation 1 selected, clicking Up on allocation 3 selects 3 first, so
            // allocation 3 moves and 1 is left in place.
            vm.MoveAllocationUpCommand.Execute(null);
        }

        /// <summary>
        /// Mirrors OnAllocationRowUp with MoveAllocationDownCommand.
        /// </summary>
        private void OnAllocationRowDown(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as AllocationRow;
            if (vm is null || row is null) return;

            vm.SelectedAllocation = row;
            vm.MoveAllocationDownCommand.Execute(null);
        }

        /// <summary>
        /// Selects the clicked allocation before removing it.
        /// </summary>
        private void OnAllocationRowRemove(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as AllocationRow;
            if (vm is null || row is null) return;

            vm.SelectedAllocation = row;
            // Unlike section removal, this command gets a null parameter rather than the window.
            vm.RemoveAllocationCommand.Execute(null);
        }

        // ---- Layout (built in code, as TestBankView is) ----

        // TExtension needs no services; the builders pass these on to it.
        private static readonly IServiceProvider NoServices = new System.ComponentModel.Design.ServiceContainer();

        /// <summary>
        /// Structure picker and Generate on top; below, the structure's options, its sections (cards
        /// with their buttons) and the selected section with its allocations; the run's result at
        /// the bottom. Everything binds by name to TestStructureEditorViewModel.
        /// </summary>
        private void BuildLayout(IServiceProvider services)
        {
            // At MinWidth 1000 the star column of the body gets about 1000 − 330 − 300 − 2×12
            // spacing − 2×12 margin = 322 pixels, before window chrome.
            Width = 1240;
            Height = 780;
            MinWidth = 1000;
            MinHeight = 600;
            // CenterOwner applies when the window is shown with an owner.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            LayoutHelpers.SetLocalized(this, TitleProperty, "editor_title", services);

            // Row 0 holds the top bar, row 1 holds either the hint or the editing body, and row 2
            // holds the result bar. Only the middle row stretches.
            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            Content = root;
            root.Children.Add(BuildTopBar(services));

            var hint = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            hint.Classes.Add("muted");
            LayoutHelpers.SetLocalized(hint, TextBlock.TextProperty, "editor_no_structure", services);
            // The hint and the body share row 1 with opposite bindings, "!HasStructure" and
            // "HasStructure", so exactly one of them is visible whenever HasStructure has a value.
            hint.Bind(Visual.IsVisibleProperty, new Binding("!HasStructure"));
            Grid.SetRow(hint, 1);
            root.Children.Add(hint);

            // Fixed widths of 330 and 300 for the options and section list; the section editor
            // takes all the remaining width.
            var body = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("330,300,*"),
                ColumnSpacing = 12,
                Margin = new Thickness(12)
            };
            body.Bind(Visual.IsVisibleProperty, new Binding("HasStructure"));
            Grid.SetRow(body, 1);
            // Each builder places its own result. The options ScrollViewer keeps the default
            // column 0, the sections panel sets column 1 and the editor sets column 2.
            body.Children.Add(BuildOptionsPanel(services));
            body.Children.Add(BuildSectionsPanel(services));
            body.Children.Add(BuildSectionEditor(services));
            root.Children.Add(body);

            // BuildResultBar sets row 2 itself before returning.
            root.Children.Add(BuildResultBar(services));
        }

        private Control BuildTopBar(IServiceProvider services)
        {
            // Only the bottom edge is drawn, as a divider between the bar and the body.
            var bar = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 8)
            };
            LayoutHelpers.BindResource(bar, Border.BackgroundProperty, "Brush.Surface2");
            LayoutHelpers.BindResource(bar, Border.BorderBrushProperty, "Brush.Border");

            // Columns: label, picker fixed at 260, New button, an empty star spacer, then
            // Generate. The spacer in column 3 is what pushes Generate to the right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,260,Auto,*,Auto"), ColumnSpacing = 8 };
            bar.Child = grid;

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
            LayoutHelpers.SetLocalized(label, TextBlock.TextProperty, "editor_label_structure", services);
            grid.Children.Add(label);

            // Items are TestStructure objects shown by their Ten value through the template.
            var picker = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = new FuncDataTemplate<TestStructure>((_, _) =>
                {
                    var text = new TextBlock();
                    text.Bind(TextBlock.TextProperty, new Binding(nameof(TestStructure.Ten)));
                    return text;
                })
            };
            picker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Structures"));
            // Two-way, so picking an entry changes SelectedStructure and every
            // "SelectedStructure.*" binding in the options form switches to the new structure.
            picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedStructure") { Mode = BindingMode.TwoWay });
            Grid.SetColumn(picker, 1);
            grid.Children.Add(picker);

            // New gets no parameter, while Generate passes the window as its command parameter.
            var create = CommandButton("editor_btn_new_structure", "NewStructureCommand", false, services);
            Grid.SetColumn(create, 2);
            grid.Children.Add(create);

            var generate = CommandButton("editor_btn_generate", "GenerateCommand", true, services);
            generate.Classes.Add("accent");
            generate.MinWidth = 120;
            Grid.SetColumn(generate, 4);
            grid.Children.Add(generate);
            return bar;
        }

        private Control BuildOptionsPanel(IServiceProvider services)
        {
            // Labels take the star column and editors get a fixed 150. AddRow appends one Auto row
            // per call.
            var form = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,150"),
                ColumnSpacing = 8,
                RowSpacing = 6,
                Margin = new Thickness(0, 0, 12, 0)
            };

            // A null second control makes the header span both columns.
            var header = Caption("editor_options_header", services);
            AddRow(form, header, null);

            var code = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // A TextBlock, so Ma is shown here but cannot be edited.
            code.Bind(TextBlock.TextProperty, new Binding("SelectedStructure.Ma"));
            AddRow(form, Label("editor_opt_code", services), code);
            var templates = new TextBlock { TextWrapping = TextWrapping.Wrap };
            templates.Classes.Add("muted");
            templates.Bind(TextBlock.TextProperty, new Binding("TemplateHint"));
            AddRow(form, templates, null);

            AddRow(form, Label("editor_opt_name", services), Field("SelectedStructure.Ten"));
            // The bounds bind per field: ThoiGian 0–1000, SoDe and SoDeHoanVi 1–100, StartMaDe
            // 1–100000.
            AddRow(form, Label("editor_opt_duration", services), Number("SelectedStructure.ThoiGian", 0, 1000));
            AddRow(form, Label("editor_opt_originals", services), Number("SelectedStructure.SoDe", 1, 100));
            AddRow(form, Label("editor_opt_variants", services), Number("SelectedStructure.SoDeHoanVi", 1, 100));
            AddRow(form, Label("editor_opt_start_code", services), Number("SelectedStructure.StartMaDe", 1, 100000));
            // MaDe is edited as free text through Field, not as a bounded number.
            AddRow(form, Label("editor_opt_code_digits", services), Field("SelectedStructure.MaDe"));
            // Choice binds SelectedIndex, so CodePrefixMode holds the position in this list: 0
            // pad, 1 random, 2 digit, 3 original. Reordering these keys changes the meaning of
            // stored values.
            AddRow(form, Label("editor_opt_prefix_mode", services), Choice("SelectedStructure.CodePrefixMode", services,
                "editor_prefix_pad", "editor_prefix_random", "editor_prefix_digit", "editor_prefix_original"));
            // CodePrefixDigit is limited to a single digit, 0 to 9.
            AddRow(form, Label("editor_opt_prefix_digit", services), Number("SelectedStructure.CodePrefixDigit", 0, 9));
            AddRow(form, Label("editor_opt_question_title", services), Field("SelectedStructure.TieuDeCau"));
            AddRow(form, Label("editor_opt_question_space", services), Field("SelectedStructure.ThoiLuong"));
            AddRow(form, Label("editor_opt_option_space", services), Field("SelectedStructure.KhoangCachPA"));
            // Services are null, so these four labels show literally rather than being localized.
            // KieuDapAn stores the index, for example 1 for "A)".
            AddRow(form, Label("editor_opt_answer_style", services), Choice("SelectedStructure.KieuDapAn", null, "A.", "A)", "a.", "a)"));
            // LineHeight holds the index, not the point size. Index 2 shows "24 pt" and index 4
            // shows "36 pt".
            AddRow(form, Label("editor_opt_line_height", services), Choice("SelectedStructure.LineHeight", null, "12 pt", "18 pt", "24 pt", "30 pt", "36 pt"));
            // Check boxes carry their own label, so they take the full row width.
            AddRow(form, Check("editor_opt_merge", "SelectedStructure.MergeToOneDoc", services), null);
            AddRow(form, Check("editor_opt_answer_table", "SelectedStructure.AnswerInTable", services), null);

            // The codes list: each entry is shown as its text and edited through its Value.
            AddRow(form, Label("editor_opt_codes", services), null);
            // No headers and a fixed height of 130, so a long code list scrolls inside the grid
            // instead of stretching the form.
            var codes = new DataGrid
            {
                AutoGenerateColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.None,
                Height = 130
            };
            // Codes and SelectedCode are read from the view model root, not from
            // SelectedStructure.
            codes.Bind(DataGrid.ItemsSourceProperty, new Binding("Codes"));
            codes.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedCode") { Mode = BindingMode.TwoWay });
            // One star-width column. Display uses BuildCellText, which shows the entry itself, and
            // editing switches to BuildCellEditor, which binds the entry's Value.
            codes.Columns.Add(new DataGridTemplateColumn
            {
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                CellTemplate = new FuncDataTemplate<CodeEntry>((_, _) => LayoutHelpers.BuildCellText()),
                CellEditingTemplate = new FuncDataTemplate<CodeEntry>((_, _) => LayoutHelpers.BuildCellEditor())
            });
            AddRow(form, codes, null);
            var codeButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Neither code command gets the window as a parameter.
            codeButtons.Children.Add(CommandButton("editor_btn_add_code", "AddCodeCommand", false, services));
            codeButtons.Children.Add(CommandButton("editor_btn_remove_code", "RemoveCodeCommand", false, services));
            AddRow(form, codeButtons, null);

            // The ScrollViewer lets the long form scroll vertically within its 330-wide column.
            return new ScrollViewer { Content = form };
        }

        private Control BuildSectionsPanel(IServiceProvider services)
        {
            // Caption docks to the top; the list, added last, fills the rest of the panel.
            var dock = new DockPanel();
            Grid.SetColumn(dock, 1);

            var caption = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(caption, Dock.Top);
            caption.Children.Add(Caption("editor_sections_header", services));
            var add = CommandButton("editor_btn_add_section", "AddSectionCommand", false, services);
            Grid.SetColumn(add, 1);
            caption.Children.Add(add);
            dock.Children.Add(caption);

            // Each item is the section's card beside its buttons; the buttons act on the detail.
            var list = new ListBox
            {
                ItemTemplate = new FuncDataTemplate<SectionRow>((_, _) =>
                {
                    // Card in the star column, buttons in the Auto column at the right.
                    var item = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 4 };
                    // The card's bindings resolve against the SectionRow item: Name,
                    // AllocatedScore, SectionScoreText and HasError.
                    item.Children.Add(LayoutHelpers.BuildSectionCard(services));
                    var buttons = BuildSectionButtons(services);
                    // Without this rebinding the buttons would see the SectionRow, the handlers'
                    // cast to StructureDetail would fail and the clicks would do nothing.
                    buttons.Bind(DataContextProperty, new Binding(nameof(SectionRow.Detail)));
                    Grid.SetColumn(buttons, 1);
                    item.Children.Add(buttons);
                    return item;
                })
            };
            // ListBoxItem content is stretched so each card fills the width and its buttons line
            // up at the right edge.
            list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) }
            });
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
            // SelectedSection drives both the section editor's bindings and, through
            // HasSelectedSection, its visibility.
            list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSection") { Mode = BindingMode.TwoWay });
            dock.Children.Add(list);
            return dock;
        }

        private Control BuildSectionEditor(IServiceProvider services)
        {
            // Rows: the name/score/shuffle line, header label, header box, allocation caption, and
            // the grid, which takes the rest of the height.
            var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"), RowSpacing = 6 };
            Grid.SetColumn(panel, 2);
            panel.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedSection"));

            // Columns: name label, name box (star), score label, score box (90), shuffle check
            // box.
            var fields = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,90,Auto"), ColumnSpacing = 8 };
            fields.Children.Add(Label("editor_section_name", services));
            var name = Field("SelectedSection.Name");
            Grid.SetColumn(name, 1);
            fields.Children.Add(name);
            var scoreLabel = Label("editor_section_score", services);
            Grid.SetColumn(scoreLabel, 2);
            fields.Children.Add(scoreLabel);
            // Score is edited as plain text through a TextBox.
            var score = Field("SelectedSection.Score");
            Grid.SetColumn(score, 3);
            fields.Children.Add(score);
            var shuffle = Check("editor_section_shuffle", "SelectedSection.Shuffle", services);
            Grid.SetColumn(shuffle, 4);
            fields.Children.Add(shuffle);
            panel.Children.Add(fields);

            var headerLabel = Label("editor_section_header", services);
            Grid.SetRow(headerLabel, 1);
            panel.Children.Add(headerLabel);
            var header = Field("SelectedSection.Header");
            // Multi-line input at a fixed 60 height, wrapping instead of scrolling sideways.
            header.AcceptsReturn = true;
            header.TextWrapping = TextWrapping.Wrap;
            header.Height = 60;
            Grid.SetRow(header, 2);
            panel.Children.Add(header);

            var caption = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            caption.Children.Add(Caption("editor_alloc_header", services));
            var add = CommandButton("editor_btn_add_allocation", "AddAllocationCommand", false, services);
            Grid.SetColumn(add, 1);
            caption.Children.Add(add);
            Grid.SetRow(caption, 3);
            panel.Children.Add(caption);

            // Sorting is off, so the shown order always matches the collection order that the Up
            // and Down commands change.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                CanUserSortColumns = false
            };
            Grid.SetRow(grid, 4);
            // The items change whenever SelectedSection changes, and SelectedAllocation then
            // refers to a row of the new list.
            grid.Bind(DataGrid.ItemsSourceProperty, new Binding("SelectedSection.Allocations"));
            grid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedAllocation") { Mode = BindingMode.TwoWay });
            // After a cell edit, OnGridCellEditEnded asks the view model to validate again.
            grid.CellEditEnded += OnGridCellEditEnded;
            // Narrower cell padding than the app's grids, so the seven columns fit the panel.
            grid.Styles.Add(new Style(x => x.OfType<DataGridCell>())
            {
                Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 2)) }
            });
            // Header padding stays roomier than the cells: 6 across and 8 down.
            grid.Styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
            {
                Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 8)) }
            });

            // Widths in order: icon 32, part star (min 130), level 96, count 84, problem star (min
            // 110), buttons 104.
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Width = new DataGridLength(32),
                CellTemplate = new FuncDataTemplate<AllocationRow>((_, _) => BuildAllocationErrorIcon(services))
            });
            // The part picker sits in the normal cell template, so it is live without entering the
            // grid's edit mode.
            var part = Column("editor_col_part", new DataGridLength(1, DataGridLengthUnitType.Star), services,
                new FuncDataTemplate<AllocationRow>((_, _) => BuildPartPicker()));
            part.MinWidth = 130;
            grid.Columns.Add(part);
            grid.Columns.Add(Column("editor_col_level", new DataGridLength(96), services,
                new FuncDataTemplate<AllocationRow>((_, _) => BuildLevelPicker())));
            // Count is the grid's only DataGridTextColumn, so it is the column edited through the
            // grid's begin/commit cycle that raises CellEditEnded.
            var count = new DataGridTextColumn { Binding = new Binding(nameof(AllocationRow.Count)), Width = new DataGridLength(84) };
            LayoutHelpers.SetLocalized(count, DataGridColumn.HeaderProperty, "editor_col_count", services);
            grid.Columns.Add(count);
            var problem = Column("editor_col_problem", new DataGridLength(1, DataGridLengthUnitType.Star), services,
                new FuncDataTemplate<AllocationRow>((_, _) =>
                {
                    // A smaller wrapping font, so long messages fit the narrow problem column.
                    var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2) };
                    text.Bind(TextBlock.TextProperty, new Binding(nameof(AllocationRow.ErrorText)));
                    // Same danger brush observable as the error icon, so the text follows theme
                    // changes.
                    text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(DangerBrushKey));
                    return text;
                }));
            problem.MinWidth = 110;
            grid.Columns.Add(problem);
            // 104 wide: the icon buttons need 32 + 32 + 28 plus two gaps of 2, which is 96.
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Width = new DataGridLength(104),
                CellTemplate = new FuncDataTemplate<AllocationRow>((_, _) => BuildAllocationIconButtons(services))
            });
            panel.Children.Add(grid);
            return panel;
        }

        // The pickers show the row's values and write back only what the user picks: a picker
        // whose list changes under it (a recycled row, another part's levels) must not clear them.
        private ComboBox BuildPartPicker()
        {
            // Each part shows as "Ma – Ten"; a null item shows an empty string.
            var picker = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                ItemTemplate = new FuncDataTemplate<TestPart>((part, _) =>
                    new TextBlock { Text = part is null ? "" : $"{part.Ma} – {part.Ten}" })
            };
            // The cell's DataContext is the AllocationRow. Source = this reaches past it to the
            // window's view model, so every row lists the same Parts collection.
            picker.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.Parts") { Source = this });
            // OneWay: the selection follows row.Part, but the binding never pushes a change back.
            picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AllocationRow.Part)) { Mode = BindingMode.OneWay });
            // A selection change counts as the user's only while the drop-down is open or keyboard
            // focus is inside. A recycled row or a swapped ItemsSource moves the selection with
            // the picker closed and unfocused, so nothing is written. Only PartMa is set, from the
            // chosen part's Ma.
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.IsDropDownOpen || picker.IsKeyboardFocusWithin)
                    if (picker.DataContext is AllocationRow row && picker.SelectedItem is TestPart part)
                        row.PartMa = part.Ma;
            };
            return picker;
        }

        private ComboBox BuildLevelPicker()
        {
            // Items come from the row's own Levels, so each row lists only its own levels.
            var picker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
            picker.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(AllocationRow.Levels)));
            picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AllocationRow.Level)) { Mode = BindingMode.OneWay });
            // The same user-action test as the part picker. A non-string selection is never
            // written to Level.
            picker.SelectionChanged += (_, _) =>
            {
                if (picker.IsDropDownOpen || picker.IsKeyboardFocusWithin)
                    if (picker.DataContext is AllocationRow row && picker.SelectedItem is string level)
                        row.Level = level;
            };
            return picker;
        }

        private Control BuildResultBar(IServiceProvider services)
        {
            // MaxHeight 170 plus the inner ScrollViewer keep long file or warning lists scrolling
            // within the bar instead of squeezing the body.
            var bar = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 8),
                MaxHeight = 170
            };
            Grid.SetRow(bar, 2);
            LayoutHelpers.BindResource(bar, Border.BackgroundProperty, "Brush.Surface2");
            LayoutHelpers.BindResource(bar, Border.BorderBrushProperty, "Brush.Border");

            var stack = new StackPanel { Spacing = 4 };
            bar.Child = new ScrollViewer { Content = stack };

            // Progress text always shows. The error, files and warnings caption below are toggled
            // by their Has* flags.
            var progress = new TextBlock { TextWrapping = TextWrapping.Wrap };
            progress.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
            stack.Children.Add(progress);

            var error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
            error.Bind(TextBlock.TextProperty, new Binding("GenerateError"));
            error.Bind(Visual.IsVisibleProperty, new Binding("HasGenerateError"));
            LayoutHelpers.BindResource(error, TextBlock.ForegroundProperty, DangerBrushKey);
            stack.Children.Add(error);

            // WrapPanel lets file names flow across lines, with 16 pixels between names.
            var files = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<string>((_, _) =>
                {
                    var file = LayoutHelpers.BuildFileText(services);
                    file.Margin = new Thickness(0, 0, 16, 0);
                    return file;
                }),
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildWrapItemsPanel())
            };
            files.Bind(ItemsControl.ItemsSourceProperty, new Binding("GeneratedFiles"));
            files.Bind(Visual.IsVisibleProperty, new Binding("HasGeneratedFiles"));
            stack.Children.Add(files);

            // Only the caption is bound to HasGenerateWarnings; the warnings list itself has no
            // visibility binding.
            var warningsCaption = Label("editor_warnings_header", services);
            warningsCaption.Bind(Visual.IsVisibleProperty, new Binding("HasGenerateWarnings"));
            stack.Children.Add(warningsCaption);
            var warnings = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<string>((_, _) => LayoutHelpers.BuildWarningText(services))
            };
            warnings.Bind(ItemsControl.ItemsSourceProperty, new Binding("GenerateWarnings"));
            stack.Children.Add(warnings);
            return bar;
        }

        /// <summary>
        /// Each call appends one Auto row at index RowDefinitions.Count. Example: with 3 rows
        /// already present the pair goes to row 3. Call order is the vertical order of the form.
        /// </summary>
        private static void AddRow(Grid form, Control first, Control? second)
        {
            var row = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(first, row);
            // With no second control, first spans both columns.
            if (second is null)
                Grid.SetColumnSpan(first, 2);
            form.Children.Add(first);
            if (second is null) return;
            Grid.SetRow(second, row);
            Grid.SetColumn(second, 1);
            form.Children.Add(second);
        }

        /// <summary>
        /// Labels wrap and center vertically, so a long translation stays beside its editor.
        /// </summary>
        private static TextBlock Label(string key, IServiceProvider services)
        {
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            LayoutHelpers.SetLocalized(label, TextBlock.TextProperty, key, services);
            return label;
        }

        /// <summary>
        /// A Label with SemiBold weight, used for panel headings.
        /// </summary>
        private static TextBlock Caption(string key, IServiceProvider services)
        {
            var caption = Label(key, services);
            caption.FontWeight = FontWeight.SemiBold;
            return caption;
        }

        /// <summary>
        /// Two-way, so typing writes straight to the bound path.
        /// </summary>
        private static TextBox Field(string path)
        {
            var box = new TextBox();
            box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return box;
        }

        /// <summary>
        /// FormatString "0" shows whole numbers, matching the step of 1.
        /// </summary>
        private static NumericUpDown Number(string path, int minimum, int maximum)
        {
            var box = new NumericUpDown { Minimum = minimum, Maximum = maximum, Increment = 1, FormatString = "0" };
            box.Bind(NumericUpDown.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return box;
        }

        /// <summary>A drop-down whose index is the bound value; items are language keys when services are given.</summary>
        private static ComboBox Choice(string path, IServiceProvider? services, params string[] items)
        {
            var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var item in items)
            {
                // Content starts as the raw string. With services it is replaced by the localized
                // value; without them the string shows as written.
                var entry = new ComboBoxItem { Content = item };
                if (services != null)
                    LayoutHelpers.SetLocalized(entry, ContentControl.ContentProperty, item, services);
                box.Items.Add(entry);
            }
            // The binding is set after the items are added, so the bound index has entries to
            // select.
            box.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return box;
        }

        /// <summary>
        /// Label localized from key; checked state two-way to path.
        /// </summary>
        private static CheckBox Check(string key, string path, IServiceProvider services)
        {
            var box = new CheckBox();
            LayoutHelpers.SetLocalized(box, ContentControl.ContentProperty, key, services);
            box.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return box;
        }

        /// <summary>
        /// Shared by the template columns that carry a localized header.
        /// </summary>
        private static DataGridTemplateColumn Column(string headerKey, DataGridLength width, IServiceProvider services, IDataTemplate cell)
        {
            var column = new DataGridTemplateColumn { Width = width, CellTemplate = cell };
            LayoutHelpers.SetLocalized(column, DataGridColumn.HeaderProperty, headerKey, services);
            return column;
        }

        /// <summary>
        /// Command binds by path, so the button follows the view model's command and its
        /// CanExecute.
        /// </summary>
        private Button CommandButton(string contentKey, string commandPath, bool passWindow, IServiceProvider services)
        {
            var button = new Button();
            LayoutHelpers.SetLocalized(button, ContentControl.ContentProperty, contentKey, services);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            // Commands that open a picker or a dialog get the window as their owner.
            if (passWindow)
                button.CommandParameter = this;
            return button;
        }

        /// <summary>
        /// One key shared by the error icon, problem text, error message, card warning and remove
        /// buttons.
        /// </summary>
        private const string DangerBrushKey = "Brush.Danger";
        /// <summary>
        /// Style class name given to every row button by CreateGhostButton.
        /// </summary>
        private const string GhostClass = "ghost";

        /// <summary>
        /// Path data for CreateIcon, parsed by Geometry.Parse.
        /// </summary>
        private const string ArrowUpIconData = "M4 12L5.41 13.41L11 7.83V20H13V7.83L18.59 13.42L20 12L12 4L4 12Z";
        private const string ArrowDownIconData = "M4 12L5.41 10.59L11 16.17V4H13V16.17L18.59 10.58L20 12L12 20L4 12Z";
        private const string CloseIconData = "M18.3 5.71L16.89 4.3L12 9.17L7.11 4.3L5.7 5.71L10.59 10.6L5.7 15.49L7.11 16.9L12 12.03L16.89 16.9L18.3 15.49L13.41 10.6L18.3 5.71Z";

        /// <summary>
        /// One warning glyph per allocation row, shown only while that row reports an error.
        /// </summary>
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
            icon.Bind(Visual.IsVisibleProperty, new Binding(nameof(AllocationRow.HasError)));
            // The brush is looked up as a resource observable, so a theme change that replaces the
            // resource recolors the mark without rebuilding the row.
            icon.Bind(TextBlock.ForegroundProperty, icon.GetResourceObservable(DangerBrushKey));
            // The tooltip goes through SetTip, which handles both binding and plain results.
            SetTip(icon, new TExtension("editor_alloc_row_error_tip").ProvideValue(serviceProvider));
            return icon;
        }

        /// <summary>
        /// Icon buttons for the allocation grid. Each Click goes to the handlers above, which read
        /// the row from the button's DataContext.
        /// </summary>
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

        /// <summary>
        /// Text glyphs, all 32 wide: 3×32 plus two gaps of 2 gives 100 pixels beside each card.
        /// </summary>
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

        /// <summary>
        /// Called from a FuncTemplate, so each ItemsControl gets its own panel; a single shared
        /// panel instance could have only one parent.
        /// </summary>
        private static Panel BuildWrapItemsPanel()
        {
            return new WrapPanel();
        }

        /// <summary>
        /// Horizontal and centered on both axes, used for every row's button group.
        /// </summary>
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
            // Fixed 26 height with zero padding. Only the width varies between callers.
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

        /// <summary>
        /// Square icon: size sets both width and height. Data is parsed on each call, so every icon
        /// gets its own geometry.
        /// </summary>
        private static PathIcon CreateIcon(double size, string data)
        {
            return new PathIcon
            {
                Width = size,
                Height = size,
                Data = Geometry.Parse(data)
            };
        }

        /// <summary>
        /// Foreground binds to the danger brush observable rather than a fixed color.
        /// </summary>
        private static void MarkDanger(Button button)
        {
            // Same resource observable as the error mark, so remove buttons share the danger color
            // and follow theme changes.
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable(DangerBrushKey));
        }

        /// <summary>
        /// Tooltip applied either as a binding or as a plain value.
        /// </summary>
        private static void SetTip(Control control, object tip)
        {
            // ProvideValue may yield a binding for a localized string, which must be bound so the
            // tooltip follows language changes; anything else is set once as a plain value.
            if (tip is BindingBase binding)
            {
                control.Bind(ToolTip.TipProperty, binding);
            }
            else
            {
                ToolTip.SetTip(control, tip);
            }
        }

        /// <summary>
        /// Static builders and binding helpers used by the window's templates.
        /// </summary>
        private class LayoutHelpers
        {
            /// <summary>
            /// Each warning string is its item's DataContext, shown through the empty binding.
            /// </summary>
            public static TextBlock BuildWarningText(IServiceProvider serviceProvider)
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

            /// <summary>
            /// Same look as a warning line; used for each generated file name.
            /// </summary>
            public static TextBlock BuildFileText(IServiceProvider serviceProvider)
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

            /// <summary>
            /// Card for one section item. All its bindings use paths on the item: Name,
            /// AllocatedScore, SectionScoreText, HasError.
            /// </summary>
            public static Control BuildSectionCard(IServiceProvider serviceProvider)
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

                // The 4-wide bar uses the accent brush; its "error" class, tied to HasError, lets
                // styles restyle it.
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

                // The warning docks left and the name fills the rest of the column, so a long name
                // is trimmed there instead of running on under the points.
                var header = new DockPanel { HorizontalSpacing = 5 };
                grid.Children.Add(header);
                Grid.SetRow(header, 0);
                Grid.SetColumn(header, 1);

                var warning = new TextBlock
                {
                    Text = "⚠",
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Added to the DockPanel before the name, so it takes the left side and the name
                // fills what remains.
                header.Children.Add(warning);
                // The warning marker and its tooltip appear only while HasError is true.
                warning.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
                BindResource(warning, TextBlock.ForegroundProperty, DangerBrushKey);
                SetLocalized(warning, ToolTip.TipProperty, "editor_alloc_row_error_tip", serviceProvider);

                var name = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                header.Children.Add(name);
                name.Bind(TextBlock.TextProperty, new Binding("Name"));

                // MinWidth 42 and right alignment keep point values lined up across cards.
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

                // The "caption" class styles both score texts alike.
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

            public static void BindResource(Control control, AvaloniaProperty property, string key)
            {
                // Binding to the resource observable rather than reading the resource once keeps the
                // brush updated when the theme or resource lookup changes.
                control.Bind(property, control.GetResourceObservable(key));
            }

            /// <summary>
            /// Takes AvaloniaObject rather than Control, so it also serves DataGrid columns,
            /// ComboBox items and the window title.
            /// </summary>
            public static void SetLocalized(AvaloniaObject control, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                // The localization extension may return a binding, which keeps the text live when the
                // language changes, or a fixed value; both cases are applied.
                var value = new TExtension(key).ProvideValue(serviceProvider);
                // A binding keeps the value live; anything else is set once through SetValue.
                if (value is BindingBase binding)
                    control.Bind(property, binding);
                else
                    control.SetValue(property, value);
            }

            /// <summary>
            /// Fixed 100 width, so the editor keeps its size whatever the column width.
            /// </summary>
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

            /// <summary>
            /// Display counterpart of BuildCellEditor. It shows the item itself rather than its
            /// Value.
            /// </summary>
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
}
