/*
 * Hosts the add-server form, bound to the injected AddServerViewModel.
 */
using DalroTo.ViewModels;

namespace DalroTo.Views;

public partial class AddServerPage : ContentPage
{
    public AddServerPage(AddServerViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
