using DalroTo.ViewModels;
using DalroTo.Styles;
using AnimationExtensions = DalroTo.Styles.AnimationExtensions; // MAUI has a class of the same name
using Microsoft.Maui.Controls.Shapes;

namespace DalroTo.Views;

public partial class AuthPage : ContentPage
{
    /// <summary>
    /// Page for sign-in, registration and password reset; the view model becomes the binding
    /// source, and animations are attached only once the page has loaded.
    /// </summary>
    public AuthPage(LoginViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;

        // –î–æ–±–∞–≤–ª—è–µ–º –∞–Ω–∏–º–∞—Ü–∏–∏ –∫ –∫–Ω–æ–ø–∫–∞–º –ø–æ—Å–ª–µ –∏–Ω–∏—Ü–∏–∞–ª–∏–∑–∞—Ü–∏–∏
        this.Loaded += AuthPage_Loaded;
    }

    /// <summary>
    /// Null checks let the page still work if a named element is absent from the XAML.
    /// </summary>
    private void AuthPage_Loaded(object sender, EventArgs e)
    {
        // –ê–Ω–∏–º–∞—Ü–∏—è –±–µ–ª–æ–≥–æ –ø—Ä—è–º–æ—É–≥–æ–ª—å–Ω–∏–∫–∞ "Let's go" (–∫–Ω–æ–ø–∫–∞ –≤—Ö–æ–¥–∞)
        var submitButton = this.FindByName<Button>("SubmitButton");
        if (submitButton != null)
        {
            AnimationExtensions.AddScaleAnimation(submitButton);
        }

        // –ê–Ω–∏–º–∞—Ü–∏—è –ø–ª–∞–≤–∞—é—â–µ–π –º–µ—Ç–∫–∏ "Or continue with"
        var orLabel = this.FindByName<Label>("OrLabel");
        if (orLabel != null)
        {
            AnimationExtensions.AddFloatingAnimation(orLabel);
        }

        // –ê–Ω–∏–º–∞—Ü–∏–∏ –¥–ª—è —Å–æ—Ü–∏–∞–ª—å–Ω—ã—Ö –∫–Ω–æ–ø–æ–∫ - –ø—Ä–∏–º–µ–Ω—è–µ–º –ø–æ—Å–ª–µ –ø–æ–ª–Ω–æ–π –∑–∞–≥—Ä—É–∑–∫–∏ –∏ –Ω–µ–±–æ–ª—å—à–æ–π –∑–∞–¥–µ—Ä–∂–∫–∏
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Waits 300 ms so the templated sign-in buttons are fully rendered before their
            // animations are attached; the delay runs on the main thread without blocking it.
            await Task.Delay(300); // –ù–µ–±–æ–ª—å—à–∞—è –∑–∞–¥–µ—Ä–∂–∫–∞ –¥–ª—è –ø–æ–ª–Ω–æ–π –æ—Ç—Ä–∏—Å–æ–≤–∫–∏ TemplatedView
            
            // –ù–∞—Ö–æ–¥–∏–º –∫–Ω–æ–ø–∫–∏ –∏ –ø—Ä–∏–º–µ–Ω—è–µ–º –∞–Ω–∏–º–∞—Ü–∏–∏
            var googleButton = this.FindByName<TemplatedView>("GoogleButton");
            if (googleButton != null)
            {
                // Scales to 0.95 over 70 ms.
                googleButton.AddScaleAnimation(0.95, 70);
            }

            var phoneButton = this.FindByName<TemplatedView>("PhoneButton");
            if (phoneButton != null)
            {
                phoneButton.AddScaleAnimation(0.95, 70);
            }
        });
    }
}
