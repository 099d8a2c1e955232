/*
 * Pairs a node's fixed id and name with a bindable IsSelected flag; the constructor sets the
 * flag's field directly, so no change notification is raised.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace OpenDicomBurn.Wpf.ViewModels;

/// <summary>A selectable PACS node row.</summary>
public sealed partial class PacsNodeSelectionRowViewModel : ObservableObject
{
    public Guid Id { get; }

    public string DisplayName { get; }

    [ObservableProperty]
    private bool _isSelected;

    public PacsNodeSelectionRowViewModel(Guid id, string displayName, bool isSelected)
    {
        Id = id;
        DisplayName = displayName;
        _isSelected = isSelected;
    }
}
