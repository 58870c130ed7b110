/*
 * Shows a page bound to the view model it receives, and starts a quiet refresh each time it
 * appears without awaiting it. Each tap handler reads the tapped element's binding context and,
 * when it is a server or country group, passes it to the matching view-model command.
 */
using DalroTo.Models;
using DalroTo.ViewModels;

namespace DalroTo.Views;

public partial class ServersPage : ContentPage
{
    private readonly ServersViewModel _vm;

    public ServersPage(ServersViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = _vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.QuietRefreshAsync();
    }

    private void OnServerTapped(object sender, TappedEventArgs e)
    {
        // A null sender, or a binding context of any other type, falls through silently and runs
        // no command.
        if ((sender as BindableObject)?.BindingContext is ServerModel server)
            _vm.SelectCommand.Execute(server);
    }

    private void OnCountryTapped(object sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is CountryGroup group)
            _vm.SelectCountryCommand.Execute(group);
    }

    private void OnCountryToggleTapped(object sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is CountryGroup group)
            _vm.ToggleCountryCommand.Execute(group);
    }

    private void OnMoreTapped(object sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is ServerModel server)
            _vm.MoreCommand.Execute(server);
    }
}
