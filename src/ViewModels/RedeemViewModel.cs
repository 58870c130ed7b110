/*
 * Activates an access code. SubmitAsync trims the entered Code and rejects an empty one with an
 * error message. Otherwise it asks AuthApiClient to redeem the code and reports the returned
 * expiry date in local time. On success it clears the field and refreshes the server catalog; any
 * exception becomes a friendly error message. IsBusy, inherited from FormViewModel, turns away a
 * second submit while one is in flight.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Экран «Код доступа»: активация кода, полученного при покупке.</summary>
public sealed class RedeemViewModel : FormViewModel
{
    private readonly AuthApiClient _auth;
    private readonly ServerCatalogService _catalog;

    private string _code = string.Empty;

    public ICommand SubmitCommand { get; }
    public ICommand BuyCommand { get; }

    public RedeemViewModel(AuthApiClient auth, ServerCatalogService catalog)
    {
        _auth = auth;
        _catalog = catalog;
        SubmitCommand = new Command(async () => await SubmitAsync());
        BuyCommand = new Command(async () => await AppLinks.OpenBuyAsync());
    }

    public string Code
    {
        get => _code;
        set
        {
            // A null from the binding is stored as an empty string, so Trim in SubmitAsync never
            // sees null.
            _code = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public bool HasBuy => AppLinks.HasBuy;

    private async Task SubmitAsync()
    {
        if (IsBusy) return;

        string code = Code.Trim();
        if (code.Length == 0)
        {
            SetMessage("Введите код доступа.", true);
            return;
        }

        IsBusy = true;
        try
        {
            DateTimeOffset expiresAt = await _auth.RedeemAsync(code);
            Code = string.Empty;
            SetMessage($"Готово — доступ открыт до {expiresAt.ToLocalTime():dd.MM.yyyy}.", false);
            await _catalog.RefreshAsync(true, true, true);
        }
        catch (Exception exception)
        {
            SetMessage(MainViewModel.FriendlyError(exception), true);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
