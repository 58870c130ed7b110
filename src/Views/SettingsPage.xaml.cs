using DalroTo.ViewModels;

namespace DalroTo.Views;

/// <summary>
/// Settings. Sections that apply to only one platform are hidden on the other.
/// </summary>
public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        InitializeComponent();
        // The XAML bindings are compiled against SettingsViewModel, so the context must be that
        // type.
        BindingContext = new SettingsViewModel();
    }
}
