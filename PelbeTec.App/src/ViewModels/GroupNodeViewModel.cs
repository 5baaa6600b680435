/*
 * Wraps one TestGroup as a tree node with a bindable name, expand state and drop-indicator flags.
 * Renaming writes back to the wrapped group, and Children starts empty for the tree builder to
 * fill.
 */
using System.Collections.ObjectModel;
using PelbeTec.Core.Models;

namespace PelbeTec.App.ViewModels;

/// <summary>
/// One group of the bank in the group tree. The Drop* flags draw the drag-and-drop indicator
/// on the row.
/// </summary>
public class GroupNodeViewModel : ViewModelBase
{
    private string _name;
    /// <summary>
    /// New nodes start expanded.
    /// </summary>
    private bool _isExpanded = true;
    private bool _isDropInto;
    private bool _isDropBefore;
    private bool _isDropAfter;

    public GroupNodeViewModel(TestGroup group)
    {
        Group = group;
        // The name is copied once here, so later changes to group.Ten made elsewhere don't show in
        // Name.
        _name = group.Ten;
    }

    public TestGroup Group { get; }
    public string Ma => Group.Ma;
    /// <summary>
    /// Group.Ten changes only when SetField reports a change.
    /// </summary>
    public string Name { get => _name; set { if (SetField(ref _name, value)) Group.Ten = value; } }
    public ObservableCollection<GroupNodeViewModel> Children { get; } = [];

    public bool IsExpanded { get => _isExpanded; set => SetField(ref _isExpanded, value); }
    public bool IsDropInto { get => _isDropInto; set => SetField(ref _isDropInto, value); }
    public bool IsDropBefore { get => _isDropBefore; set => SetField(ref _isDropBefore, value); }
    public bool IsDropAfter { get => _isDropAfter; set => SetField(ref _isDropAfter, value); }
}
