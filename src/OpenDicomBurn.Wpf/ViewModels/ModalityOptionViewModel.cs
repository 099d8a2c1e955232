/*
 * Holds one fixed modality code with a selection flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class ModalityOptionViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public ModalityOptionViewModel(string code, bool isSelected = false)
    {
        Code = code;
        _isSelected = isSelected;
    }

    public string Code { get; }
}
