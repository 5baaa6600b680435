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

namespace PelbeTec.App.Views;

public partial class TestBankView : UserControl
{
    private DataGrid? _partsGrid;
    private TreeView? _groupTree;

    // Phân vùng thả nhóm trên hàng (dashed line vs. highlight).
    private enum DropZone { Into, Before, After }

    // Mã (Ma) của phần/nhóm đang được kéo-thả — dùng thay cho dữ liệu kéo qua DataTransfer.
    private static string? _draggingPartMa;
    /// <summary>
    /// These fields are static so the grid and tree handlers can read which parts or group are
    /// being dragged. Drop targets rely on them, not on the DataTransfer text.
    /// </summary>
    private static System.Collections.Generic.List<string>? _draggingPartMas;
    // Bản chụp các mã đã chọn giữa lần nhấn chuột và khi bắt đầu kéo.
    private System.Collections.Generic.List<string>? _dragMasSnapshot;
    private static string? _draggingGroupMa;

    private Point? _treePointerDownAt;
    private PointerPressedEventArgs? _treePendingPressedArgs;
    private bool _treeDragInProgress;
    private GroupNodeViewModel? _dropIndicatorNode;
    private Point? _pointerDownAt;
    private PointerPressedEventArgs? _pendingPressedArgs;
    private bool _dragInProgress;
    private bool _suppressedMultiCollapse;
    private TestPart? _pressedRowPart;
    private bool _dragHappened;

    public TestBankView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    public TestBankView(TestBankViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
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

    private int _checkAnchorIndex = -1;   // hàng cuối được tick chọn (neo Shift, cả cột check lẫn chọn dòng)

    private void OnGroupTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _treePointerDownAt = null;
        _treePendingPressedArgs = null;
        // Only a left-button press on a group row with a non-empty code arms a group drag.
        if (!e.GetCurrentPoint(_groupTree).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual source) return;
        // Presses on the row's create, edit and delete buttons must reach the button, so no drag
        // is armed for them.
        if (source.FindAncestorOfType<Button>(true) != null) return;   // nút Tạo/Sửa/Xóa — không khởi tạo kéo
        if (source.FindAncestorOfType<TreeViewItem>(true)?.DataContext is not GroupNodeViewModel node
            || string.IsNullOrEmpty(node.Ma)) return;
        _treePointerDownAt = e.GetPosition(_groupTree);
        _treePendingPressedArgs = e;
    }

    private async void OnGroupTreePointerMoved(object? sender, PointerEventArgs e)
    {
        // Ignore moves unless a press was armed and no drag is already running, since the await
        // below keeps this handler re-entrant.
        if (_treePointerDownAt == null || _treePendingPressedArgs == null || _treeDragInProgress) return;
        if (!e.GetCurrentPoint(_groupTree).Properties.IsLeftButtonPressed)
        {
            _treePointerDownAt = null;
            _treePendingPressedArgs = null;
            return;
        }

        var pos = e.GetPosition(_groupTree);
        // Movement under 4 px on both axes counts as a click, so a small jitter does not start a
        // drag.
        if (Math.Abs(pos.X - _treePointerDownAt.Value.X) < 4
            && Math.Abs(pos.Y - _treePointerDownAt.Value.Y) < 4) return;

        if (e.Source is not Visual source) return;
        if (source.FindAncestorOfType<TreeViewItem>(true)?.DataContext is not GroupNodeViewModel node
            || string.IsNullOrEmpty(node.Ma)) return;

        _treeDragInProgress = true;
        _draggingGroupMa = node.Ma;
        var args = _treePendingPressedArgs;
        try
        {
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText("pelbetec-group:" + node.Ma));
            await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move);
        }
        finally
        {
            // Clearing here keeps OnPartsGridDragOver and OnGroupTreeDragOver from seeing a
            // finished group drag as still active.
            _draggingGroupMa = null;
            _treeDragInProgress = false;
            _treePointerDownAt = null;
            _treePendingPressedArgs = null;
            SetDropIndicator(null, DropZone.Into);
        }
    }

    private void OnGroupTreePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _treePointerDownAt = null;
        _treePendingPressedArgs = null;
    }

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
        if (source.FindAncestorOfType<CheckBox>(true) != null)
        {
            var chkRow = source.FindAncestorOfType<DataGridRow>(true);
            if (chkRow?.DataContext is TestPart tappedPart)
            {
                var chkIdx = vm.Parts.IndexOf(tappedPart);
                // Shift-click sets every row between the anchor and the clicked row to the
                // opposite of the clicked box's current state. For example, with the anchor at 2,
                // clicking row 5 while it is unchecked checks rows 2 through 5.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0 && _checkAnchorIndex >= 0 && chkIdx >= 0)
                {
                    var toState = !tappedPart.IsChecked;
                    var from = Math.Min(_checkAnchorIndex, chkIdx);
                    var to = Math.Max(_checkAnchorIndex, chkIdx);
                    // The bound on Count keeps a stale anchor from indexing past the list after
                    // parts were removed.
                    for (var ci = from; ci <= to && ci < vm.Parts.Count; ci++)
                        vm.Parts[ci].IsChecked = toState;
                    e.Handled = true;
                }
                // The anchor moves on every checkbox press, with or without Shift. If the part is
                // not in Parts, the index is -1, which disables the next Shift range.
                _checkAnchorIndex = chkIdx;
                return;
            }
        }
        // A row drag is armed only when a part is already selected, because the drag payload falls
        // back to SelectedPart.
        if (vm.SelectedPart == null) return;
        var dragSource = e.Source as Visual;
        if (dragSource == null) return;
        var row = dragSource.FindAncestorOfType<DataGridRow>(true);
        if (row == null) return;
        _pointerDownAt = e.GetPosition(_partsGrid);
        _pendingPressedArgs = e;
        _pressedRowPart = row.DataContext as TestPart;
        if ((e.KeyModifiers & (KeyModifiers.Shift | KeyModifiers.Control)) == KeyModifiers.None
            && _pressedRowPart != null
            && vm.SelectedParts.Count > 1
            && vm.SelectedParts.Contains(_pressedRowPart))
        {
            // Snapshot the whole multi-selection now, because the grid would otherwise collapse it
            // to the pressed row before the drag starts. Marking the press handled keeps the grid
            // from changing the selection, so the drag carries every selected part.
            _dragMasSnapshot = System.Linq.Enumerable.ToList(vm.SelectedParts.Select(p => p.Ma));
            _suppressedMultiCollapse = true;
            e.Handled = true;
        }
    }

    private void OnPartsGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Keep vm.SelectedParts an exact mirror of the grid's selected items, rebuilt on every
        // change.
        if (DataContext is not TestBankViewModel vm || _partsGrid == null) return;
        vm.SelectedParts.Clear();
        foreach (var p in _partsGrid.SelectedItems.OfType<TestPart>())
            vm.SelectedParts.Add(p);
    }

    // Phát hiện kéo-thả dạng phần để xếp thứ tự trong nhóm (đáp ứng "Sắp xếp nhiều phần
    // hơn"). Nếu ô lưới chỉ nhận file (AllowDrop) thì người dùng không thể kéo phần trong
    // lưới; thay vào đó dùng DoDragDropAsync với dữ liệu MIME tùy chỉnh "pelbetec-part:{Ma}".
    private async void OnPartsGridPointerMoved(object? sender, PointerEventArgs e)
    {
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
        var dragMa = _pressedRowPart?.Ma ?? vm.SelectedPart.Ma;
        _draggingPartMa = dragMa;
        // Use the snapshot only when it was taken, meaning the press landed inside a
        // multi-selection with no Shift or Ctrl. Otherwise only the pressed row is dragged.
        _draggingPartMas = _dragMasSnapshot is { Count: > 0 } ? _dragMasSnapshot : new System.Collections.Generic.List<string> { dragMa };
        var args = _pendingPressedArgs;
        try
        {
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateText("pelbetec-part:" + vm.SelectedPart.Ma));
            await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move);
        }
        finally
        {
            // This runs whether the drag was dropped or cancelled, so no stale code remains to
            // make a later external file drop look like a part drag.
            _draggingPartMa = null;
            _draggingPartMas = null;
            _dragMasSnapshot = null;
            _dragInProgress = false;
            _pointerDownAt = null;
            _pendingPressedArgs = null;
            SetDropIndicator(null, DropZone.Into);
        }
    }

    private void OnPartsGridPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A plain click on an already selected row inside a multi-selection was held back on
        // press. If no drag followed, collapse the selection to that row here, as a normal click
        // would have done.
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
        var dragPart = _draggingPartMa != null;
        var dragGroup = _draggingGroupMa != null;
        e.DragEffects = (dragPart || dragGroup) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        if (!dragPart && !dragGroup)
        {
            SetDropIndicator(null, DropZone.Into);
            return;
        }

        var (node, zone) = ResolveGroupDrop(e);
        // Kéo nhóm lên chính nó → không phải đích hợp lệ.
        if (dragGroup && node != null && node.Ma == _draggingGroupMa) node = null;
        // Parts can only be dropped into a group. Empty-code nodes and drops outside any node also
        // fall back to Into.
        if (dragPart || node == null || string.IsNullOrEmpty(node.Ma))
            zone = DropZone.Into;   // phần chỉ nhận đổ vào; (không hỗ trợ kéo-với-phần-chèn-thứ-tự lên gốc)
        SetDropIndicator(node, zone);
    }

    private void OnGroupTreeDragLeave(object? sender, RoutedEventArgs e) => SetDropIndicator(null, DropZone.Into);

    // Ánh xạ drop ra hàng nào, phân vùng trên/giữa/dưới theo chiều cao border hàng:
    // 30% trên = chèn trước, 30% dưới = chèn sau, còn lại = thả vào nhóm.
    private (GroupNodeViewModel? node, DropZone zone) ResolveGroupDrop(DragEventArgs e)
    {
        if (e.Source is not Visual source) return (null, DropZone.Into);
        if (source.FindAncestorOfType<TreeViewItem>(true)?.DataContext is not GroupNodeViewModel node)
            return (null, DropZone.Into);
        var zone = DropZone.Into;
        if (source.FindAncestorOfType<Border>(true) is { } row && row.Bounds.Height > 0)
        {
            var y = e.GetPosition(row).Y;
            var h = row.Bounds.Height;
            // Zone split by row height: with h = 30, y < 9 means insert before, y > 21 means
            // insert after, and 9..21 means drop into the group.
            if (y < h * 0.30) zone = DropZone.Before;
            else if (y > h * 0.70) zone = DropZone.After;
        }
        return (node, zone);
    }

    private void SetDropIndicator(GroupNodeViewModel? node, DropZone zone)
    {
        // Clear the flags of the previously highlighted node whenever the target changes, so only
        // one row shows an indicator.
        if (_dropIndicatorNode != null && !ReferenceEquals(_dropIndicatorNode, node))
        {
            _dropIndicatorNode.IsDropInto = false;
            _dropIndicatorNode.IsDropBefore = false;
            _dropIndicatorNode.IsDropAfter = false;
        }
        _dropIndicatorNode = node;
        if (node != null)
        {
            node.IsDropInto = zone == DropZone.Into;
            node.IsDropBefore = zone == DropZone.Before;
            node.IsDropAfter = zone == DropZone.After;
        }
    }

    private void OnGroupTreeDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        var (node, zone) = ResolveGroupDrop(e);
        SetDropIndicator(null, DropZone.Into);
        if (DataContext is not TestBankViewModel vm) return;
        // An empty target code means the drop landed outside every group. For groups this means
        // move to the root; for parts it is passed as the group to assign.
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
            // Fall back to the single dragged code if no list was recorded.
            var masToAssign = _draggingPartMas is { Count: > 0 } ? _draggingPartMas : new System.Collections.Generic.List<string> { _draggingPartMa };
            vm.AssignPartsToGroup(masToAssign, targetMa);
        }
    }

    // Nút "..." trên từng nhóm: chọn đúng nhóm đó làm nhóm hiện tại.
    private void OnGroupRowActionsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GroupNodeViewModel node }
            && DataContext is TestBankViewModel vm)
            vm.SelectedGroupNode = node;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is TestBankViewModel vm)
        {
            RebuildSkillColumns(vm);
            vm.SkillsChanged += (_, _) => RebuildSkillColumns(vm);
        }
    }

    // DataGrid nhận file drop và xếp lại phần khi kéo đè lên. Intake: thả file nguồn vào grid → nhập (HandleDroppedFilesAsync); kéo hàng để xếp thứ tự.

    private static void OnPartsGridDragOver(object? sender, DragEventArgs e)
    {
        if (_draggingPartMa != null)
        {
            e.DragEffects = DragDropEffects.Move;
        }
        else
        {
            // Copy is offered only when at least one local .docx file is present. Any other
            // external data is refused.
            e.DragEffects = ContainsDocFile(e.DataTransfer) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        e.Handled = true;
    }

    private async void OnPartsGridDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not TestBankViewModel vm) return;

        var dragMa = _draggingPartMa;
        if (dragMa != null && !string.IsNullOrEmpty(dragMa))
        {
            var point = e.GetPosition(_partsGrid);
            var targetMa = FindRowMaAt(point);
            // Dropping outside a row or onto the dragged row itself does nothing.
            if (targetMa == null || targetMa == dragMa) return;        // thả ngoài/vào chính nó
            vm.ReorderPart(dragMa, targetMa, IsDropOnLowerHalf(point));
            return;
        }

        var paths = ExtractDocPaths(e.DataTransfer).ToList();
        if (paths.Count == 0) return;
        await vm.HandleDroppedFilesAsync(paths);
    }

    // Mã Part ở hàng dưới điểm (tọa độ trong lưới), hoặc null nếu ngoài hàng/ngoài lưới.
    private string? FindRowMaAt(Point point)
    {
        if (_partsGrid == null) return null;
        var hit = _partsGrid.InputHitTest(point) as Visual;
        var row = hit?.FindAncestorOfType<DataGridRow>(true);
        return (row?.DataContext as TestPart)?.Ma;
    }

    // Điểm thả nằm nửa dưới của hàng đích => chèn xuống dưới đích; nửa trên => lên trên.
    private bool IsDropOnLowerHalf(Point point)
    {
        // When no row can be found, default to inserting below the target.
        if (_partsGrid == null) return true;
        var hit = _partsGrid.InputHitTest(point) as Visual;
        var row = hit?.FindAncestorOfType<DataGridRow>(true);
        if (row == null) return true;
        var inGrid = row.TranslatePoint(new Point(0, 0), _partsGrid);
        if (inGrid == null) return true;
        // The row's midline is in grid coordinates. A row at y = 100 with a height of 40 gives
        // midY = 120, so a drop at y = 125 inserts below.
        var midY = inGrid.Value.Y + row.Bounds.Height / 2;
        return point.Y > midY;
    }

    private static bool ContainsDocFile(IDataTransfer? data) => ExtractDocPaths(data).Any();

    /// <summary>
    /// Yields only files that have a local path and end in .docx, matched case-insensitively. A
    /// null transfer or no files yields nothing.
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

    private void RebuildSkillColumns(TestBankViewModel vm)
    {
        if (_partsGrid == null) return;

        // Materialize the list first, because removing columns while enumerating Columns would
        // change the collection mid-loop. Only columns tagged "skill" are rebuilt; fixed columns
        // stay.
        foreach (var col in _partsGrid.Columns.Where(c => c.Tag as string == "skill").ToList())
            _partsGrid.Columns.Remove(col);

        foreach (var skill in vm.Skills)
        {
            // Skills with an empty code get no column, since the code is the converter parameter.
            // The header falls back to the code when the name is empty.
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

    private void OnPartsGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not TestBankViewModel vm) return;
        if (vm.SelectedPart == null) return;
        if (vm.OpenPartFileCommand.CanExecute(null))
            vm.OpenPartFileCommand.Execute(null);
    }
}
