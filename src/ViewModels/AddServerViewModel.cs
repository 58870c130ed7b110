using System.Windows.Input;
using DalroTo.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace DalroTo.ViewModels;

/// <summary>
/// Свой сервер по ссылке: ссылка разбирается сразу при вводе, сохраняется через ImportFlow и
/// появляется в локациях в разделе «Добавленные вами».
/// </summary>
public sealed class AddServerViewModel : FormViewModel
{
    private string _linkText = string.Empty;
    private ProxyLink? _parsed;

    public AddServerViewModel()
    {
        PasteCommand = new Command(async () => LinkText = await Clipboard.Default.GetTextAsync() ?? string.Empty);
        AddCommand = new Command(async () => await AddAsync());
    }

    public ICommand PasteCommand { get; }
    public ICommand AddCommand { get; }

    public string LinkText
    {
        get => _linkText;
        set
        {
            _linkText = value ?? string.Empty;
            OnPropertyChanged();
            Parse();
        }
    }

    public bool HasPreview => _parsed is not null;

    public string PreviewName => _parsed?.Name ?? string.Empty;

    public string PreviewDetails => _parsed is null ? string.Empty : $"{_parsed.ProtocolLabel} · {_parsed.Endpoint}";

    /// <summary>Разбирает ссылку; пустое поле — без ошибки, плохая ссылка — её текст ошибки.</summary>
    private bool Parse()
    {
        bool ok = ProxyLink.TryParse(_linkText, out _parsed, out var error);
        Message = ok || string.IsNullOrWhiteSpace(_linkText) ? string.Empty : error ?? string.Empty;
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(PreviewName));
        OnPropertyChanged(nameof(PreviewDetails));
        return ok;
    }

    private async Task AddAsync()
    {
        if (IsBusy) return;
        if (!Parse())
        {
            if (string.IsNullOrWhiteSpace(_linkText))
                Message = "Вставьте ссылку на сервер.";
            return;
        }
        IsBusy = true;
        try
        {
            // Как ссылка, открытая извне: сервер сохраняется, выбирается, и открываются локации.
            if (await ImportFlow.ImportAsync(_linkText, true))
            {
                LinkText = string.Empty;
                if (Shell.Current is { } shell)
                    await shell.GoToAsync("//servers");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
}
