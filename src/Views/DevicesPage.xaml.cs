/*
 * Shows the account's devices. The injected view model becomes the binding context and starts an
 * unawaited reload each time the page appears.
 */
using DalroTo.ViewModels;

namespace DalroTo.Views;

/// <summary>
/// Устройства аккаунта.
/// </summary>
public partial class DevicesPage : ContentPage
{
    private readonly DevicesViewModel _vm;

    public DevicesPage(DevicesViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _ = _vm.LoadAsync();
    }
}
