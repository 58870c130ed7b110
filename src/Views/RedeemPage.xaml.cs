/*
 * Page that loads its XAML layout, then binds it to the supplied view model.
 */
using DalroTo.ViewModels;

namespace DalroTo.Views;

public partial class RedeemPage : ContentPage
{
    public RedeemPage(RedeemViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
