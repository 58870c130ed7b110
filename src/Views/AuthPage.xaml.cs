using DalroTo.ViewModels;

namespace DalroTo.Views;

public partial class AuthPage : ContentPage
{
    /// <summary>
    /// Page receives its view model by constructor injection.
    /// </summary>
    public AuthPage(LoginViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so bindings resolve against the built layout.
        BindingContext = viewModel;
    }
}
