/*
 * Holds one selectable app entry for a picker list. Only IsSelected can change after construction,
 * so only it raises PropertyChanged.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace DalroTo.Interfaces;

/// <summary>
/// Установленное приложение в списке выбора.
/// </summary>
public sealed class InstalledApp : INotifyPropertyChanged
{
    private bool _isSelected;

    public required string Label { get; init; }

    public required string Package { get; init; }

    public ImageSource Icon { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skipping equal values keeps bound controls from receiving redundant change events.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
