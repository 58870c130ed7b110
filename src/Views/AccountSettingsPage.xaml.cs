/*
 * Shows account settings, with the page bound to the AccountSettingsViewModel it is given.
 */
using DalroTo.ViewModels;

namespace DalroTo.Views;

/// <summary>
/// Настройки аккаунта.
/// </summary>
public partial class AccountSettingsPage : ContentPage
{
    public AccountSettingsPage(AccountSettingsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
