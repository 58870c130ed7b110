using DalroTo.ViewModels;

namespace DalroTo.Views;

// The constructor lives in AuthPage.2.xaml.cs.
public partial class AuthPage : ContentPage
{
}
