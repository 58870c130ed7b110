using DalroTo.Interfaces;
using DalroTo.ViewModels;

namespace DalroTo.Views;

/// <summary>
/// Страница "Маршрутизация по приложениям". Страница без модалки — бэк
/// стрелкой. Режим переключается командой SetMode.
/// </summary>
public partial class SplitTunnelPage : ContentPage
{
    private readonly SplitTunnelViewModel _vm;

    public SplitTunnelPage(SplitTunnelViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// async void: LoadAsync runs on every appearance, including returns to this page, and its
    /// exceptions are not observed here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }

    // Тап по строке приложения = toggle выбора (как чекбокс в списке).
    private void OnAppTapped(object sender, TappedEventArgs e)
    {
        // Row taps arrive with the tapped Grid as sender; its BindingContext is the InstalledApp
        // item, and anything else is ignored.
        if ((sender as BindableObject)?.BindingContext is InstalledApp a)
            _vm.ToggleAppCommand.Execute(a);
    }

    private async void OnBackTapped(object sender, TappedEventArgs e) => await Shell.Current.GoToAsync("..");
}
