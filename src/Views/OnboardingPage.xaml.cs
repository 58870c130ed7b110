/*
 * Shows one onboarding slide at a time from the view model and redraws whenever its Index changes.
 * The constructor subscribes to PropertyChanged, then renders once so the first slide appears.
 * Render sets the title and text and restyles the dot row.
 */
using System.ComponentModel;
using DalroTo.ViewModels;
using Microsoft.Maui.Graphics;

namespace DalroTo.Views;

public partial class OnboardingPage : ContentPage
{
    private readonly OnboardingViewModel _vm;

    public OnboardingPage(OnboardingViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
        _vm.PropertyChanged += OnVmChanged;
        Render();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only an Index change triggers a redraw.
        if (e.PropertyName == nameof(OnboardingViewModel.Index)) Render();
    }

    private void Render()
    {
        var slide = _vm.Slides[_vm.Index];
        TitleLabel.Text = slide.Title;
        TextLabel.Text = slide.Text;

        for (int i = 0; i < Dots.Children.Count; i++)
        {
            // Every child of Dots must be a BoxView, or this cast throws.
            var dot = (BoxView)Dots.Children[i];
            bool active = i == _vm.Index;
            // The dot at Index is wide and highlighted, and the rest stay narrow.
            dot.WidthRequest = active ? 18 : 6;
            dot.Color = active
                ? Color.FromArgb("#C2410C")
                : Color.FromArgb("#1A1A20");
        }
    }
}
