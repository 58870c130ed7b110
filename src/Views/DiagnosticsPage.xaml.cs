using DalroTo.ViewModels;

namespace DalroTo.Views;

/// <summary>
/// Диагностика: журналы и отчёт в поддержку.
/// </summary>
public partial class DiagnosticsPage : ContentPage
{
    public DiagnosticsPage(DiagnosticsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
