/*
 * Builds a test-bank screen entirely in code: a header with the bank path and commands, a warnings
 * bar, and a body that splits a group tree from a parts DataGrid, with an empty state and a
 * floating bulk-action bar over the grid. Every control binds by reflection path to the
 * DataContext, a TestBankViewModel, whose commands do the real work. Two pointer-driven drag flows
 * arm on press, start DoDragDropAsync after a 4 px move, and share static fields with the drop
 * handlers, which read them to reorder, reparent or assign and clear them in a finally block.
 * Files dropped on the grid are filtered to .docx paths and passed to HandleDroppedFilesAsync.
 * Skill columns are rebuilt each time the view model raises SkillsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeTec.App.ViewModels;
using PelbeTec.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PelbeTec.App.Localization;
using Avalonia.Data.Converters;

namespace PelbeTec.App.Views;

public partial class TestBankView : UserControl
{
    /// <summary>
    /// Found by name after BuildLayout has registered them. Each handler checks for null before
    /// using them, so a failed lookup only disables the features that depend on them.
    /// </summary>
    private DataGrid? _partsGrid;
    private TreeView? _groupTree;

    // Phân vùng thả nhóm trên hàng (dashed line vs. highlight).
    private enum DropZone { Into, Before, After }

    // Mã (Ma) của phần/nhóm đang được kéo-thả — dùng thay cho dữ liệu kéo qua DataTransfer.
    private static string? _draggingPartMa;
    /// <summary>
    /// Holds every Ma carried by the current part drag, either the multi-selection snapshot or just
    /// the dragged row. Like the other static drag fields it is shared by all instances of this
    /// view. It is non-null only while DoDragDropAsync is awaited.
    /// </summary>
    private static System.Collections.Generic.List<string>? _draggingPartMas;
    // Bản chụp các mã đã chọn giữa lần nhấn chuột và khi bắt đầu kéo.
    private System.Collections.Generic.List<string>? _dragMasSnapshot;
    /// <summary>
    /// Non-null only while a group drag runs. OnGroupTreeDrop checks it before the part fields, so
    /// a group drag decides between reorder and reparent.
    /// </summary>
    private static string? _draggingGroupMa;

    /// <summary>
    /// The tree's press position and original press args are saved so the move handler can start
    /// the drag with the press event, which DoDragDropAsync needs.
    /// </summary>
    private Point? _treePointerDownAt;
    private PointerPressedEventArgs? _treePendingPressedArgs;
    /// <summary>
    /// Set before the drag's await, so move events that arrive during the drag return at once
    /// instead of starting a second drag.
    /// </summary>
    private bool _treeDragInProgress;
    /// <summary>
    /// The one node whose IsDrop* flags are currently set, remembered so those flags can be cleared
    /// when the indicator moves to another node or goes away.
    /// </summary>
    private GroupNodeViewModel? _dropIndicatorNode;
    /// <summary>
    /// The grid's counterparts of the three tree fields above, with the same roles.
    /// </summary>
    private Point? _pointerDownAt;
    private PointerPressedEventArgs? _pendingPressedArgs;
    private bool _dragInProgress;
    /// <summary>
    /// True when a plain press lands on a row that is already part of a multi-selection. That press
    /// is marked handled so the grid keeps the selection for a multi-part drag, and the release
    /// handler collapses the selection later if no drag followed.
    /// </summary>
    private bool _suppressedMultiCollapse;
    /// <summary>
    /// The TestPart of the pressed row. The drag uses it as the dragged part, and release selects
    /// it alone.
    /// </summary>
    private TestPart? _pressedRowPart;
    /// <summary>
    /// Set when a drag actually starts, so the release handler knows the press was a drag and not a
    /// click, and leaves the selection alone.
    /// </summary>
    private bool _dragHappened;
    // The view model whose SkillsChanged the view listens to.
    private TestBankViewModel? _skillsSource;

    /// <summary>
    /// Builds the controls first, then follows DataContext changes so the skill columns always
    /// match the current view model.
    /// </summary>
    public TestBankView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Setting DataContext after this() raises DataContextChanged, so the skill columns are built
    /// straight away.
    /// </summary>
    public TestBankView(TestBankViewModel vm) : this()
    {
        DataContext = vm;
    }

    // TExtension needs no services; BuildLayout passes these on to it.
    private static readonly IServiceProvider NoServices = new System.ComponentModel.Design.ServiceContainer();

    /// <summary>
    /// The pointer handlers are registered for the Tunnel phase, so they run before the DataGrid's
    /// and TreeView's own press handling. That is what lets a press marked handled here keep a
    /// multi-selection or a checkbox state. The drag and drop handlers listen on Direct and Bubble.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout(NoServices, this);
        _partsGrid = this.FindControl<DataGrid>("PartsGrid");
        _groupTree = this.FindControl<TreeView>("GroupTreeView");
        if (_partsGrid != null)
        {
            _partsGrid.AddHandler(DragDrop.DragOverEvent, OnPartsGridDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            _partsGrid.AddHandler(DragDrop.DropEvent, OnPartsGridDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            _partsGrid.SelectionChanged += OnPartsGridSelectionChanged;
            _partsGrid.AddHandler(InputElement.PointerPressedEvent, OnPartsGridPointerPressed, RoutingStrategies.Tunnel);
            _partsGrid.AddHandler(InputElement.PointerMovedEvent, OnPartsGridPointerMoved, RoutingStrategies.Tunnel);
            _partsGrid.AddHandler(InputElement.PointerReleasedEvent, OnPartsGridPointerReleased, RoutingStrategies.Tunnel);
        }
        if (_groupTree != null)
        {
            DragDrop.SetAllowDrop(_groupTree, true);
            _groupTree.AddHandler(DragDrop.DragOverEvent, OnGroupTreeDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            _groupTree.AddHandler(DragDrop.DropEvent, OnGroupTreeDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            _groupTree.AddHandler(DragDrop.DragLeaveEvent, OnGroupTreeDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            _groupTree.AddHandler(InputElement.PointerPressedEvent, OnGroupTreePointerPressed, RoutingStrategies.Tunnel);
            _groupTree.AddHandler(InputElement.PointerMovedEvent, OnGroupTreePointerMoved, RoutingStrategies.Tunnel);
            _groupTree.AddHandler(InputElement.PointerReleasedEvent, OnGroupTreePointerReleased, RoutingStrategies.Tunnel);
        }
    }

    /// <summary>
    /// A value of -1 means no anchor yet, so a Shift-press on the first checkbox only sets the
    /// anchor.
    /// </summary>
    private int _checkAnchorIndex = -1;   // hàng cuối được tick chọn (neo Shift, cả cột check lẫn chọn dòng)

    /// <summary>
    /// Arms a possible group drag. Pending state is cleared first, so a press that fails any of the
    /// checks below leaves nothing armed.
    /// </summary>
    private void OnGroupTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _treePointerDownAt = null;
        _treePendingPressedArgs = null;
        if (!e.GetCurrentPoint(_groupTree).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual source) return;
        if (source.FindAncestorOfType<Button>(true) != null) return;   // nút Tạo/Sửa/Xóa — không khởi tạo kéo
        // Nodes whose Ma is null or empty cannot be dragged.
        if (source.FindAncestorOfType<TreeViewItem>(true)?.DataContext is not GroupNodeViewModel node
            || string.IsNullOrEmpty(node.Ma)) return;
        _treePointerDownAt = e.GetPosition(_groupTree);
        _treePendingPressedArgs = e;
    }

    /// <summary>
    /// This is async void because it awaits the whole drag. A drag starts only when a press is
    /// armed, the left button is still down, and the pointer has moved far enough.
    /// </summary>
    private async void OnGroupTreePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_treePointerDownAt == null || _treePendingPressedArgs == null || _treeDragInProgress) return;
        // The button was let go without the release reaching this view, so the armed press is
        // dropped.
        if (!e.GetCurrentPoint(_groupTree).Properties.IsLeftButtonPressed)
        {
            _treePointerDownAt = null;
            _treePendingPressedArgs = null;
            return;
        }

        var pos = e.GetPosition(_groupTree);
        // A drag starts once either axis moves 4 px or more. A press at (10,10) followed by a move
        // to (13,12) stays a click, while a move to (14,10) gives dx = 4, which is not below 4, so
        // the drag begins.
        if (Math.Abs(pos.X - _treePointerDownAt.Value.X) < 4
            && Math.Abs(pos.Y - _treePointerDownAt.Value.Y) < 4) return;

        if (e.Source is not Visual source) return;
        // The node is read from the move event's source, that is, the row under the pointer now.
        if (source.FindAncestorOfType<TreeViewItem>(true)?.DataContext is not GroupNodeViewModel node
            || string.IsNullOrEmpty(node.Ma)) return;

        // Both flags are set before the await. The drop handlers run during DoDragDropAsync and
        // read _draggingGroupMa while it is still set.
        _treeDragInProgress = true;
        _draggingGroupMa = node.Ma;
        var args = _treePendingPressedArgs;
        try
        {
            var data = new DataTransfer();
            // The drop handlers in this class read the static fields, not this text payload.
            data.Add(DataTransferItem.CreateText("pelbetec-group:" + node.Ma));
            // Awaiting returns when the drag ends by a drop or a cancel. OnGroupTreeDragOver and
            // OnGroupTreeDrop are raised in the meantime.
            await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move);
        }
        finally
        {
            // The finally block clears all drag state and the indicator, whether the drag was
            // dropped, cancelled or threw.
            _draggingGroupMa = null;
            _treeDragInProgress = false;
            _treePointerDownAt = null;
            _treePendingPressedArgs = null;
            SetDropIndicator(null, DropZone.Into);
        }
    }

    /// <summary>
    /// A release before the 4 px threshold was passed ends the armed press without a drag.
    /// </summary>
    private void OnGroupTreePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _treePointerDownAt = null;
        _treePendingPressedArgs = null;
    }

    /// <summary>
    /// Every press resets all per-press state. The handler then handles a Shift range on the check
    /// column, or arms a row drag.
    /// </summary>
    private void OnPartsGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _pointerDownAt = null;
        _pendingPressedArgs = null;
        _dragMasSnapshot = null;
        _suppressedMultiCollapse = false;
        _pressedRowPart = null;
        _dragHappened = false;
        if (DataContext is not TestBankViewModel vm) return;
        if (!e.GetCurrentPoint(_partsGrid).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual source) return;
        // A press inside the check column's CheckBox is handled here and never arms a drag.
        if (source.FindAncestorOfType<CheckBox>(true) != null)
        {
            var chkRow = source.FindAncestorOfType<DataGridRow>(true);
            if (chkRow?.DataContext is TestPart tappedPart)
            {
                var chkIdx = vm.Parts.IndexOf(tappedPart);
                // With Shift held, the checkbox state the clicked row is about to get is applied
                // to every row between the anchor and the clicked row. For example, with the
                // anchor at 2 and an unchecked row 5 clicked, rows 2 to 5 all become checked.
                // Marking the press handled keeps the CheckBox from toggling the clicked row once
                // more, and the Count bound keeps the loop inside the list if the anchor is stale.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0 && _checkAnchorIndex >= 0 && chkIdx >= 0)
                {
                    var toState = !tappedPart.IsChecked;
                    var from = Math.Min(_checkAnchorIndex, chkIdx);
                    var to = Math.Max(_checkAnchorIndex, chkIdx);
                    for (var ci = from; ci <= to && ci < vm.Parts.Count; ci++)
                        vm.Parts[ci].IsChecked = toState;
                    e.Handled = true;
                }
                // The anchor moves on every checkbox press, with or without Shift. It becomes -1
                // if the part is not found in Parts.
                _checkAnchorIndex = chkIdx;
                return;
            }
        }
        // Without a SelectedPart no row drag is armed, because the move handler also requires one.
        if (vm.SelectedPart == null) return;
        var row = source.FindAncestorOfType<DataGridRow>(true);
        if (row == null) return;
        _pointerDownAt = e.GetPosition(_partsGrid);
        _pendingPressedArgs = e;
        _pressedRowPart = row.DataContext as TestPart;
        // A press with no Shift or Ctrl on a row of a multi-selection would normally make the grid
        // collapse to that one row. The Ma values are snapshotted and the press is marked handled,
        // so all of them can be dragged together.
        if ((e.KeyModifiers & (KeyModifiers.Shift | KeyModifiers.Control)) == KeyModifiers.None
            && _pressedRowPart != null
            && vm.SelectedParts.Count > 1
            && vm.SelectedParts.Contains(_pressedRowPart))
        {
            // The snapshot is taken now, before anything can change the selection between the
            // press and the drag start.
            _dragMasSnapshot = System.Linq.Enumerable.ToList(vm.SelectedParts.Select(p => p.Ma));
            _suppressedMultiCollapse = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Rebuilds vm.SelectedParts from the grid's SelectedItems on every change, in SelectedItems
    /// order. SelectedItems is the one source of truth for the bulk bar.
    /// </summary>
    private void OnPartsGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not TestBankViewModel vm || _partsGrid == null) return;
        vm.SelectedParts.Clear();
        foreach (var p in _partsGrid.SelectedItems.OfType<TestPart>())
            vm.SelectedParts.Add(p);
    }

    // Phát hiện kéo-thả dạng phần để xếp thứ tự trong nhóm.
    // Nếu ô lưới chỉ nhận file (AllowDrop) thì người dùng không thể kéo phần trong
    // lưới; thay vào đó dùng DoDragDropAsync với dữ liệu MIME tùy chỉnh "pelbetec-part:{Ma}".
    private async void OnPartsGridPointerMoved(object? sender, PointerEventArgs e)
    {
        // Same arming and 4 px threshold as the tree drag, for part rows.
        if (_pointerDownAt == null || _pendingPressedArgs == null || _dragInProgress) return;
        if (!e.GetCurrentPoint(_partsGrid).Properties.IsLeftButtonPressed)
        {
            _pointerDownAt = null;
            _pendingPressedArgs = null;
            return;
        }

        var pos = e.GetPosition(_partsGrid);
        var dx = pos.X - _pointerDownAt.Value.X;
        var dy = pos.Y - _pointerDownAt.Value.Y;
        if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;

        if (DataContext is not TestBankViewModel vm || vm.SelectedPart == null) return;

        _dragInProgress = true;
        _dragHappened = true;
        // The pressed row's part wins over vm.SelectedPart, which can differ when the press was
        // marked handled to keep a multi-selection.
        var dragMa = _pressedRowPart?.Ma ?? vm.SelectedPart.Ma;
        _draggingPartMa = dragMa;
        // Without a multi-selection snapshot, the drag carries only the one dragged part.
        _draggingPartMas = _dragMasSnapshot is { Count: > 0 } ? _dragMasSnapshot : new System.Collections.Generic.List<string> { dragMa };
        var args = _pendingPressedArgs;
        try
        {
            var data = new DataTransfer();
            // The drop handlers read _draggingPartMa and _draggingPartMas, not this payload.
            data.Add(DataTransferItem.CreateText("pelbetec-part:" + vm.SelectedPart.Ma));
            await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move);
        }
        finally
        {
            // The finally block clears the static and per-press drag state and the indicator,
            // whatever way the drag ended.
            _draggingPartMa = null;
            _draggingPartMas = null;
            _dragMasSnapshot = null;
            _dragInProgress = false;
            _pointerDownAt = null;
            _pendingPressedArgs = null;
            SetDropIndicator(null, DropZone.Into);
        }
    }

    /// <summary>
    /// A suppressed press that never became a drag was a plain click, so the selection collapse
    /// that was held back at press time is applied now. All per-press state is then reset.
    /// </summary>
    private void OnPartsGridPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_suppressedMultiCollapse && !_dragHappened && _pressedRowPart != null && _partsGrid != null)
        {
            _partsGrid.SelectedItems.Clear();
            _partsGrid.SelectedItem = _pressedRowPart;
        }
        _pointerDownAt = null;
        _pendingPressedArgs = null;
        _dragMasSnapshot = null;
        _suppressedMultiCollapse = false;
        _pressedRowPart = null;
        _dragHappened = false;
    }

    // Cây nhóm xử lý drop; cho phép: DataGrid → nhóm (AssignPartsToGroup) hoặc sắp xếp nhóm (ReorderGroup/ReparentGroup).
    // Phân cấp: giữa hàng = thả vào nhóm; gạch trên/dưới hàng = sắp cùng cấp theo vị trí đề xuất.
    private void OnGroupTreeDragOver(object? sender, DragEventArgs e)
    {
        // Only drags started by this view set the static fields, so any other drag gets
        // DragDropEffects.None and no indicator.
        var dragPart = _draggingPartMa != null;
        var dragGroup = _draggingGroupMa != null;
        e.DragEffects = (dragPart || dragGroup) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        if (!dragPart && !dragGroup)
        {
            SetDropIndicator(null, DropZone.Into);
            return;
        }

        // The zone comes from the pointer's height within the row. See ResolveGroupDrop.
        var (node, zone) = ResolveGroupDrop(e);
        // Kéo nhóm lên chính nó → không phải đích hợp lệ.
        if (dragGroup && node != null && node.Ma == _draggingGroupMa) node = null;
        if (dragPart || node == null || string.IsNullOrEmpty(node.Ma))
            zone = DropZone.Into;   // phần chỉ nhận đổ vào; (không hỗ trợ kéo-với-phần-chèn-thứ-tự lên gốc)
        // A null node clears any indicator that was shown before.
        SetDropIndicator(node, zone);
    }

    /// <summary>
    /// Leaving the tree removes the indicator, so no stale highlight is left behind.
    /// </summary>
    private void OnGroupTreeDragLeave(object? sender, RoutedEventArgs e) => SetDropIndicator(null, DropZone.Into);

    // Ánh xạ drop ra hàng nào, phân vùng trên/giữa/dưới theo chiều cao border hàng:
    // 30% trên = chèn trước, 30% dưới = chèn sau, còn lại = thả vào nhóm.
    private (GroupNodeViewModel? node, DropZone zone) ResolveGroupDrop(DragEventArgs e)
    {
        // The nearest Border above the hit visual is taken as the row. For a 22 px row, y below
        // 6.6 gives Before, y above 15.4 gives After, and anything in between gives Into. A
        // zero-height row always gives Into.
        if (e.Source is not Visual source) return (null, DropZone.Into);
        if (source.FindAncestorOfType<TreeViewItem>(true)?.DataContext is not GroupNodeViewModel node)
            return (null, DropZone.Into);
        var zone = DropZone.Into;
        if (source.FindAncestorOfType<Border>(true) is { } row && row.Bounds.Height > 0)
        {
            var y = e.GetPosition(row).Y;
            var h = row.Bounds.Height;
            if (y < h * 0.30) zone = DropZone.Before;
            else if (y > h * 0.70) zone = DropZone.After;
        }
        return (node, zone);
    }

    /// <summary>
    /// At most one node carries drop flags at a time. The previous node is cleared when a different
    /// node or null comes in. BuildGroupRow binds these flags to the drop-into, drop-before and
    /// drop-after classes.
    /// </summary>
    private void SetDropIndicator(GroupNodeViewModel? node, DropZone zone)
    {
        if (_dropIndicatorNode != null && !ReferenceEquals(_dropIndicatorNode, node))
        {
            _dropIndicatorNode.IsDropInto = false;
            _dropIndicatorNode.IsDropBefore = false;
            _dropIndicatorNode.IsDropAfter = false;
        }
        _dropIndicatorNode = node;
        if (node != null)
        {
            // Exactly one of the three flags ends up true for the node.
            node.IsDropInto = zone == DropZone.Into;
            node.IsDropBefore = zone == DropZone.Before;
            node.IsDropAfter = zone == DropZone.After;
        }
    }

    /// <summary>
    /// The zone is computed again from the drop point, without the adjustments DragOver makes, and
    /// the indicator is cleared before acting.
    /// </summary>
    private void OnGroupTreeDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        var (node, zone) = ResolveGroupDrop(e);
        SetDropIndicator(null, DropZone.Into);
        if (DataContext is not TestBankViewModel vm) return;
        // An empty targetMa means the drop landed outside every group, which is the root.
        var targetMa = node?.Ma ?? "";

        if (_draggingGroupMa is { Length: > 0 } dragGroup)
        {
            // Gạch trên/dưới = đồng cấp (ReorderGroup); giữa = đổi cha (ReparentGroup; gốc khi thả ngoài mọi nhóm).
            if (zone == DropZone.Into || string.IsNullOrEmpty(targetMa))
                vm.ReparentGroup(dragGroup, targetMa);
            else
                vm.ReorderGroup(dragGroup, targetMa, zone == DropZone.After);
        }
        else if (_draggingPartMa is { Length: > 0 })
        {
            // A part drop ignores the zone. Every carried Ma is assigned to the target group,
            // which is the empty string for the root.
            var masToAssign = _draggingPartMas is { Count: > 0 } ? _draggingPartMas : new System.Collections.Generic.List<string> { _draggingPartMa };
            vm.AssignPartsToGroup(masToAssign, targetMa);
        }
    }

    // Nút "..." trên từng nhóm: chọn đúng nhóm đó làm nhóm hiện tại.
    private void OnGroupRowActionsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GroupNodeViewModel node }
            && DataContext is TestBankViewModel vm)
            vm.SelectedGroup = node;
    }

    /// <summary>
    /// The previous view model is unsubscribed first, so it can no longer trigger rebuilds. A
    /// DataContext that is not a TestBankViewModel leaves no subscription and keeps the current
    /// columns.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_skillsSource != null)
            _skillsSource.SkillsChanged -= OnSkillsChanged;
        _skillsSource = DataContext as TestBankViewModel;
        if (_skillsSource is { } vm)
        {
            RebuildSkillColumns(vm);
            vm.SkillsChanged += OnSkillsChanged;
        }
    }

    /// <summary>
    /// The sender is the view model this view subscribed to in OnDataContextChanged.
    /// </summary>
    private void OnSkillsChanged(object? sender, EventArgs e) => RebuildSkillColumns((TestBankViewModel)sender!);

    // DataGrid nhận file drop và xếp lại phần khi kéo đè lên. Intake: thả file nguồn vào grid → nhập (HandleDroppedFilesAsync); kéo hàng để xếp thứ tự.

    private static void OnPartsGridDragOver(object? sender, DragEventArgs e)
    {
        // A drag of this view's own parts is offered as Move. Anything else is offered as Copy
        // only if it carries at least one .docx file.
        if (_draggingPartMa != null)
        {
            e.DragEffects = DragDropEffects.Move;
        }
        else
        {
            e.DragEffects = ContainsDocFile(e.DataTransfer) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        e.Handled = true;
    }

    private async void OnPartsGridDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not TestBankViewModel vm) return;

        // A part drag started in this view reorders within the grid. Any other drop is treated as
        // a file intake.
        var dragMa = _draggingPartMa;
        if (dragMa != null && !string.IsNullOrEmpty(dragMa))
        {
            var point = e.GetPosition(_partsGrid);
            var targetMa = FindRowMaAt(point);
            if (targetMa == null || targetMa == dragMa) return;        // thả ngoài/vào chính nó
            // The part is placed after the target row when the point is in the row's lower half,
            // otherwise before it.
            vm.ReorderPart(dragMa, targetMa, IsDropOnLowerHalf(point));
            return;
        }

        // The lazy iterator is materialized once, so the count check and the call both see the
        // same paths.
        var paths = ExtractDocPaths(e.DataTransfer).ToList();
        if (paths.Count == 0) return;
        await vm.HandleDroppedFilesAsync(paths);
    }

    // Mã Part ở hàng dưới điểm (tọa độ trong lưới), hoặc null nếu ngoài hàng/ngoài lưới.
    private string? FindRowMaAt(Point point)
    {
        // Hit-tests at a point in grid coordinates and walks up to the DataGridRow. It returns
        // null for headers, empty space or rows without a TestPart.
        if (_partsGrid == null) return null;
        var hit = _partsGrid.InputHitTest(point) as Visual;
        var row = hit?.FindAncestorOfType<DataGridRow>(true);
        return (row?.DataContext as TestPart)?.Ma;
    }

    // Điểm thả nằm nửa dưới của hàng đích => chèn xuống dưới đích; nửa trên => lên trên.
    private bool IsDropOnLowerHalf(Point point)
    {
        // Falls back to true (lower half) when no row is found. For a row whose top is at y = 100
        // in the grid and whose height is 40, midY is 120, so a drop at y = 125 returns true.
        if (_partsGrid == null) return true;
        var hit = _partsGrid.InputHitTest(point) as Visual;
        var row = hit?.FindAncestorOfType<DataGridRow>(true);
        if (row == null) return true;
        var inGrid = row.TranslatePoint(new Point(0, 0), _partsGrid);
        if (inGrid == null) return true;
        var midY = inGrid.Value.Y + row.Bounds.Height / 2;
        return point.Y > midY;
    }

    private static bool ContainsDocFile(IDataTransfer? data) => ExtractDocPaths(data).Any();

    /// <summary>
    /// A lazy filter. Items without a local path are skipped, and the extension test ignores case,
    /// so "A.DOCX" is accepted. No files at all yields nothing.
    /// </summary>
    private static IEnumerable<string> ExtractDocPaths(IDataTransfer? data)
    {
        var files = data?.TryGetFiles();
        if (files == null) yield break;
        foreach (var f in files)
        {
            var p = f.TryGetLocalPath();
            if (!string.IsNullOrEmpty(p) && p.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                yield return p;
        }
    }

    /// <summary>
    /// Removes every column tagged "skill", then adds one per skill with a non-empty Ma, so the
    /// fixed columns stay. Each new column binds to the whole TestPart and passes the skill's Ma as
    /// the converter parameter. The header falls back to Ma when Ten is empty.
    /// </summary>
    private void RebuildSkillColumns(TestBankViewModel vm)
    {
        if (_partsGrid == null) return;

        // ToList copies the matching columns first, so the loop does not remove from Columns while
        // it is still enumerating it.
        foreach (var col in _partsGrid.Columns.Where(c => c.Tag as string == "skill").ToList())
            _partsGrid.Columns.Remove(col);

        foreach (var skill in vm.Skills)
        {
            if (string.IsNullOrEmpty(skill.Ma)) continue;
            var dynCol = new DataGridTextColumn
            {
                Header = string.IsNullOrEmpty(skill.Ten) ? skill.Ma : skill.Ten,
                Width = DataGridLength.Auto,
                MinWidth = 80,
                IsReadOnly = true,
                Tag = "skill",
                Binding = new Binding(".")
                {
                    Converter = SkillCountConverter.Instance,
                    ConverterParameter = skill.Ma
                }
            };
            _partsGrid.Columns.Add(dynCol);
        }
    }

    /// <summary>
    /// A double-tap opens the selected part's file, but only when OpenFileCommand reports that it
    /// can run.
    /// </summary>
    private void OnPartsGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not TestBankViewModel vm) return;
        if (vm.SelectedPart == null) return;
        if (vm.OpenFileCommand.CanExecute(null))
            vm.OpenFileCommand.Execute(null);
    }

    /// <summary>
    /// Builds the whole control tree into the view. The scope is set on the view and completed only
    /// after every child has been added and registered, which is what lets FindControl in
    /// InitializeComponent find "PartsGrid" and "GroupTreeView".
    /// </summary>
    private static void BuildLayout(IServiceProvider services, TestBankView view)
    {
        // This scope backs the "GroupTreeView" and "PartsGrid" lookups, so every name must be
        // registered in it.
        var scope = new NameScope();
        view.Name = "Root";
        scope.Register("Root", view);

        // The three rows hold the header, the warnings bar and the body, in that order.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        view.Content = layout;

        layout.Children.Add(BuildHeader(services));
        layout.Children.Add(BuildWarningsBar(services));
        layout.Children.Add(BuildBody(services, view, scope));

        NameScope.SetNameScope(view, scope);
        scope.Complete();
    }

    /// <summary>
    /// The empty star column between the path panel and the buttons pushes the buttons to the right
    /// edge.
    /// </summary>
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
        // ReflectionBinding resolves "BankFilePath" against the inherited DataContext at runtime.
        pathText.Bind(TextBlock.TextProperty, new ReflectionBinding("BankFilePath"));
        BindResource(pathText, TextBlock.ForegroundProperty, "Brush.Text1");
        pathPanel.Children.Add(pathText);
        bar.Children.Add(pathPanel);

        // With passWindow set to true, the owning Window is bound as the command parameter. See
        // BindWindowParameter.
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

        var more = new Button
        {
            Content = "⋯",
            Padding = new Thickness(10, 2, 10, 2),
            MinWidth = 0
        };
        Grid.SetColumn(more, 5);
        more.Classes.Add("ghost");
        Localize(services, more, ToolTip.TipProperty, "tip_bank_more");
        // The overflow flyout holds the restore command, which gets the window as its parameter.
        var moreFlyout = new MenuFlyout();
        moreFlyout.Items.Add(MenuEntry(services, "bank_btn_restore", "RestoreCommand", true));
        more.Flyout = moreFlyout;
        bar.Children.Add(more);

        return header;
    }

    /// <summary>
    /// The bar is shown only while HasWarnings is true. Each warning is rendered by
    /// BuildWarningItem.
    /// </summary>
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
        warnings.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasWarnings"));

        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildWarningItem(services))
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Warnings"));
        warnings.Child = list;

        return warnings;
    }

    /// <summary>
    /// The body has a 240 px groups column, an Auto splitter column and a star parts column. The
    /// splitter resizes the columns on both sides of it, and its transparent fill still takes hits.
    /// </summary>
    private static Grid BuildBody(IServiceProvider services, TestBankView view, NameScope scope)
    {
        var body = new Grid
        {
            Margin = new Thickness(14),
            ColumnDefinitions = new ColumnDefinitions("240,Auto,*")
        };
        Grid.SetRow(body, 2);

        body.Children.Add(BuildGroupsPanel(services, view, scope));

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

    /// <summary>
    /// A bordered panel with a caption that holds the add-root button, above the group tree filling
    /// the rest.
    /// </summary>
    private static Border BuildGroupsPanel(IServiceProvider services, TestBankView view, NameScope scope)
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

        // The tree is registered in the scope so InitializeComponent can find it by this name.
        var tree = new TreeView
        {
            Name = "GroupTreeView",
            Padding = new Thickness(4)
        };
        scope.Register("GroupTreeView", tree);
        tree.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Groups"));
        // TwoWay, so picking a row sets SelectedGroup and a change made by the view model moves
        // the tree's selection.
        tree.Bind(TreeView.SelectedItemProperty, new ReflectionBinding("SelectedGroup") { Mode = BindingMode.TwoWay });

        // Each item's expansion is bound both ways to its node's IsExpanded.
        tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, new ReflectionBinding("IsExpanded") { Mode = BindingMode.TwoWay })
            }
        });
        // The row-actions button is transparent and takes no hits by default. The hover and
        // selected styles added after it show it again, and they take effect because they come
        // later.
        tree.Styles.Add(RowActionsStyle(x => x.OfType<TreeViewItem>(), 0d, false));
        tree.Styles.Add(RowActionsStyle(x => x.OfType<TreeViewItem>().Class(":pointerover"), 1d, true));
        tree.Styles.Add(RowActionsStyle(x => x.OfType<TreeViewItem>().Class(":selected"), 1d, true));
        // These classes are switched on and off by BuildGroupRow's bindings to the node's IsDrop*
        // flags.
        tree.Styles.Add(new Style(x => x.OfType<Border>().Class("drop-into"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.AccentSubtle")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Accent"))
            }
        });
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

        // The second argument supplies each node's Children, which makes the tree hierarchical.
        tree.ItemTemplate = new FuncTreeDataTemplate<GroupNodeViewModel>(
            (_, _) => view.BuildGroupRow(services),
            node => node.Children);
        dock.Children.Add(tree);

        return frame;
    }

    /// <summary>
    /// The item parameter lets the same opacity and hit-test pair apply to any row selector, such
    /// as a plain, hovered or selected tree item. Only the item's own row (its child Border) is
    /// searched, not the rows of nested items.
    /// </summary>
    private static Style RowActionsStyle(Func<Selector?, Selector> item, double opacity, bool hitTestVisible) =>
        new(x => item(x).Child().OfType<Border>().Descendant().OfType<Button>().Class("row-actions"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, opacity),
                new Setter(InputElement.IsHitTestVisibleProperty, hitTestVisible)
            }
        };

    /// <summary>
    /// The caption, the grid and the bulk bar share row 1 in layers, and the empty state spans both
    /// rows. The caption and grid hide when IsEmpty is true, and the empty state shows instead.
    /// </summary>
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
        // The "!" prefix negates IsEmpty, so the caption shows only when there are parts.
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

        // Children added later draw on top, so the bulk bar added last floats over the grid.
        panel.Children.Add(BuildPartsGrid(services, view, scope));
        panel.Children.Add(BuildEmptyState(services));
        panel.Children.Add(BuildBulkBar(services));

        return panel;
    }

    /// <summary>
    /// Multi-row Extended selection and read-only cells. The name is registered so
    /// InitializeComponent can attach the pointer and drop handlers.
    /// </summary>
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
        grid.Bind(DataGrid.SelectedItemProperty, new ReflectionBinding("SelectedPart"));
        // AllowDrop serves both external file drops and internal part reordering.
        DragDrop.SetAllowDrop(grid, true);
        grid.AddHandler(InputElement.DoubleTappedEvent, view.OnPartsGridDoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsEmpty"));

        // Context menu entries bind to the view model's commands. Some of them get the owning
        // window as their parameter.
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
        // The header template keeps 32 px for the sort glyph, which leaves the header's content no
        // width in this 44 px column; the negative right margin lets the box use that unused space,
        // lined up with the row boxes below.
        var selectAll = new CheckBox
        {
            IsThreeState = true,
            MinWidth = 0,
            Margin = new Thickness(0, 0, -20, 0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Localize(services, selectAll, ToolTip.TipProperty, "bank_bulk_select_all");
        // The header is outside the row data context, so it binds to the view's own DataContext
        // (an ElementName binding made in code gets no name scope in Avalonia 12). OneWay keeps a click from writing back to SelectAllState;
        // the command does the toggling.
        selectAll.Bind(ToggleButton.IsCheckedProperty,
            new ReflectionBinding("DataContext.SelectAllState") { Source = view, Mode = BindingMode.OneWay });
        selectAll.Bind(Button.CommandProperty,
            new ReflectionBinding("DataContext.ToggleSelectAllCommand") { Source = view });
        // A fixed 44 px column that cannot be resized, reordered or sorted, with the select-all
        // box as its header.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(44),
            CanUserResize = false,
            CanUserReorder = false,
            CanUserSort = false,
            Header = selectAll,
            CellTemplate = new FuncDataTemplate<TestPart>((_, _) => BuildSelectCell(services))
        });

        // The reorder column has no header. Its cells hold up and down buttons.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(46),
            CanUserResize = false,
            CanUserSort = false,
            CellTemplate = new FuncDataTemplate<TestPart>((_, _) => BuildReorderCell(services))
        });

        // Takes three star shares, with a floor of 240 px.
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

    /// <summary>
    /// Overlays both rows of the parts panel and shows only when IsEmpty is true. It offers the
    /// add-file and convert commands.
    /// </summary>
    private static Border BuildEmptyState(IServiceProvider services)
    {
        var empty = new Border { BorderThickness = new Thickness(1) };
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

    /// <summary>
    /// Floats bottom-centre over the grid row and shows only when HasBulkSelection is true. Its
    /// colors are fixed rather than theme resources, so its buttons are styled white on
    /// transparent.
    /// </summary>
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
        Grid.SetRow(bulk, 1);
        bulk.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HasBulkSelection"));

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
        // The hover fill targets the template's PART_ContentPresenter, where the button draws its
        // background, and adds a translucent white layer.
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
        // Edit is offered only when exactly one part is in the bulk selection.
        edit.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsSingleBulkSelection"));
        row.Children.Add(edit);

        var recalculate = CommandButton(services, "bank_btn_recalculate", "RecalculateCommand", false);
        // Disabled while IsBusy is true.
        recalculate.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("!IsBusy"));
        Localize(services, recalculate, ToolTip.TipProperty, "tip_bank_recalculate");
        row.Children.Add(recalculate);

        row.Children.Add(CommandButton(services, "bank_btn_set_group", "BulkSetGroupCommand", true));

        var remove = CommandButton(services, "btn_remove", "BulkRemoveCommand", true);
        // This style sits on the button itself, nearer than the bar's hover style, so its red fill
        // wins for the remove button.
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
        // The clear button gets no window parameter.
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
    /// Makes a button with localized content and a bound command. The owning window is added as the
    /// parameter when passWindow is true.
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

    /// <summary>
    /// The MenuItem version of CommandButton, with a localized header.
    /// </summary>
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

    // The owning window is passed as the command parameter, found through the logical tree so
    // that a menu entry in a popup reaches it too.
    private static void BindWindowParameter(AvaloniaObject target, AvaloniaProperty parameterProperty) =>
        target.Bind(parameterProperty, new ReflectionBinding
        {
            RelativeSource = Ancestor<Window>()
        });

    /// <summary>
    /// Binding to the resource observable re-applies the value whenever the resource changes, for
    /// example on a theme switch.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// ProvideValue may return a binding, which is bound, or a plain value, which is set once. Both
    /// cases are handled here.
    /// </summary>
    private static void Localize(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>The group tree's row template: a folder glyph, the group's name and a "⋯" action button with a popup menu.</summary>
    private Control BuildGroupRow(IServiceProvider serviceProvider)
    {
        // The three drop classes follow the node's IsDrop* flags, which SetDropIndicator sets.
        var border = new Border();
        border.BindClass("drop-into", new ReflectionBinding("IsDropInto"), null);
        border.BindClass("drop-before", new ReflectionBinding("IsDropBefore"), null);
        border.BindClass("drop-after", new ReflectionBinding("IsDropAfter"), null);
        border.BorderThickness = new Thickness(1);
        // A transparent 1 px border is always present, so the drop-into style only recolors it.
        border.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
        border.CornerRadius = new CornerRadius(3);
        // A negative horizontal margin with matching padding widens the row's highlight while the
        // content stays where it was.
        border.Margin = new Thickness(-4, 0, -4, 0);
        border.Padding = new Thickness(4, 1, 4, 1);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            MinHeight = 22,
        };
        border.Child = grid;

        // The folder glyph follows whether its tree node is expanded
        var icon = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(icon, 0);
        // Reads IsExpanded from the ancestor TreeViewItem, the control's own state, through the
        // logical tree.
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
        // The click first makes this row's group the SelectedGroup.
        actions.AddHandler(Button.ClickEvent, OnGroupRowActionsClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The same binding-or-value handling as Localize, for the tooltip.
        SetDynamic(actions, ToolTip.TipProperty, new TExtension("tip_bank_groups_panel").ProvideValue(serviceProvider));
        // Rows whose Ma is null or empty get no actions button.
        actions.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Ma")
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

    /// <summary>A menu entry's command comes from its TreeView's DataContext; where needed its window is the command parameter.</summary>
    private static MenuItem CreateGroupMenuItem(string headerKey, string commandName, bool passWindow, IServiceProvider serviceProvider)
    {
        var item = new MenuItem();
        SetDynamic(item, HeaderedSelectingItemsControl.HeaderProperty, new TExtension(headerKey).ProvideValue(serviceProvider));
        // The command path runs from the TreeView's DataContext, reached through the logical tree,
        // because the flyout is not under the tree in the visual tree.
        item.Bind(MenuItem.CommandProperty, new ReflectionBinding("DataContext." + commandName)
        {
            RelativeSource = Ancestor<TreeView>(),
        });
        if (passWindow)
        {
            item.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding
            {
                RelativeSource = Ancestor<Window>(),
            });
        }
        return item;
    }

    /// <summary>
    /// Searches the logical tree, so controls inside flyouts and context menus can still reach
    /// their owning TreeView or Window.
    /// </summary>
    private static RelativeSource Ancestor<T>() =>
        new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(T), Tree = TreeType.Logical };

    /// <summary>
    /// The same binding-or-value branch as in Localize, for a value that has already been provided.
    /// </summary>
    private static void SetDynamic(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>A warning of the bar: its Header as wrapping text.</summary>
    private static Control BuildWarningItem(IServiceProvider sp)
    {
        global::Avalonia.Controls.TextBlock item = new global::Avalonia.Controls.TextBlock();
        // Header is read from each warning item's own data context.
        item.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("Header"));
        item.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, global::Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(item, "Brush.Text1"));
        item.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
        return item;
    }

    /// <summary>The check column's cell: the row's IsChecked (the press handler finds this CheckBox).</summary>
    private static Control BuildSelectCell(IServiceProvider services)
    {
        var check = new CheckBox
        {
            MinWidth = 0,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        check.Classes.Add("row-check");
        // TwoWay writes the user's toggle back to the part's IsChecked. The Shift-range loop in
        // the press handler sets IsChecked on other rows directly.
        check.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsChecked") { Mode = BindingMode.TwoWay });
        return check;
    }

    /// <summary>
    /// The reorder column's cell: move the row's part up or down. The commands come from the
    /// grid's DataContext and get the row's part as parameter.
    /// </summary>
    private static Control BuildReorderCell(IServiceProvider services)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        stack.Children.Add(ReorderButton(services, "▲", "tip_move_part_up", "MovePartUpCommand"));
        stack.Children.Add(ReorderButton(services, "▼", "tip_move_part_down", "MovePartDownCommand"));
        return stack;
    }

    private static Button ReorderButton(IServiceProvider services, string glyph, string tipKey, string commandName)
    {
        var button = new Button
        {
            Content = glyph,
            FontSize = 9,
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            Height = 16,
            Width = 22,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        button.Classes.Add("ghost");
        Localize(services, button, ToolTip.TipProperty, tipKey);
        // Looks up the DataGrid through the visual-tree ancestor search (the default), which works
        // because cells sit inside the grid. The "." parameter is the row's TestPart.
        button.Bind(Button.CommandProperty, new ReflectionBinding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        });
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding("."));
        return button;
    }

    /// <summary>The chapter column's cell: the part's name over its file name.</summary>
    private static Control BuildChapterCell(IServiceProvider services)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 5, 4, 5) };
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // Ten and TenTep are cut with an ellipsis when the column is too narrow.
        name.Bind(TextBlock.TextProperty, new ReflectionBinding("Ten"));
        stack.Children.Add(name);
        var file = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        file.Classes.Add("muted");
        file.Bind(TextBlock.TextProperty, new ReflectionBinding("TenTep"));
        stack.Children.Add(file);
        return stack;
    }
}
