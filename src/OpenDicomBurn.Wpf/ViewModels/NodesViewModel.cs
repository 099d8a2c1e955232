/*
 * Backs the PACS node editor: LoadAsync fills Nodes with edit rows from the service, and the
 * commands add, save, delete or echo-test the Selected row. Save validation errors are shown
 * through ValidationMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenDicomBurn.Application;

namespace OpenDicomBurn.Wpf.ViewModels;

public sealed partial class NodesViewModel : ObservableObject
{
    private readonly PacsNodeService _pacsNodeService;

    public ObservableCollection<PacsNodeEditViewModel> Nodes { get; } = new();

    [ObservableProperty]
    private PacsNodeEditViewModel? _selected;

    [ObservableProperty]
    private string? _validationMessage;

    public NodesViewModel(PacsNodeService pacsNodeService) => _pacsNodeService = pacsNodeService;

    public async Task LoadAsync()
    {
        var nodes = await _pacsNodeService.GetAllAsync();
        // Clearing before refilling makes repeated loads replace rows rather than duplicate them,
        // and it also drops any added row that was never saved.
        Nodes.Clear();
        foreach (var n in nodes) Nodes.Add(new PacsNodeEditViewModel(n));
    }

    [RelayCommand]
    private void Add()
    {
        var vm = PacsNodeEditViewModel.CreateNew();
        // The new row exists only in this list until SaveAsync passes it to the service.
        Nodes.Add(vm);
        Selected = vm;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Selected is null) return;
        var result = await _pacsNodeService.SaveAsync(Selected.ToDomain());
        // A valid save clears the message; otherwise all errors are joined into one line separated
        // by spaces.
        ValidationMessage = result.IsValid ? null : string.Join(" ", result.Errors);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Selected is not { } node) return;
        await _pacsNodeService.DeleteAsync(node.Id);
        // The row is removed only after the service call finishes, so if that call throws, the row
        // stays listed and selected.
        Nodes.Remove(node);
        Selected = null;
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // The tested row is kept, so a selection changed during the echo doesn't get its result.
        if (Selected is not { } node) return;
        var result = await _pacsNodeService.TestConnectionAsync(node.ToDomain());
        node.StatusText = result.Success ? $"Success ({result.Latency.TotalMilliseconds:0}ms)" : $"Failed: {result.ErrorMessage}";
    }
}
