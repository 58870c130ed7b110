/*
 * Drives a first-run walkthrough over a fixed list of three slides. NextCommand moves Index
 * forward until the last slide. On the last slide, or at any time through SkipCommand, FinishAsync
 * stores an "Onboarded" flag in preferences and sends the shell to the shield route. Each Index
 * change also re-raises NextText, so the button label follows the position.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace DalroTo.ViewModels;

public sealed record OnboardingSlide(string Title, string Text);

/// <summary>Знакомство при первом запуске: три слайда, потом главная.</summary>
public sealed class OnboardingViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Position in Slides, starting at 0. Only NextAsync moves it, one step at a time and only
    /// while it is below Slides.Count - 1, so it stays within 0..2 for these three slides.
    /// </summary>
    private int _index;

    public IReadOnlyList<OnboardingSlide> Slides { get; } = new[]
    {
        new OnboardingSlide("Защита в одно касание",
            "Одна кнопка на главном экране — и соединение идёт через защищённый туннель."),
        new OnboardingSlide("Локации по всему миру",
            "Выберите страну сами или доверьтесь автовыбору: он найдёт самый быстрый сервер."),
        new OnboardingSlide("Аккаунт и доступ",
            "Войдите, активируйте код или оформите подписку — и защита заработает."),
    };

    public ICommand NextCommand { get; }
    public ICommand SkipCommand { get; }

    public OnboardingViewModel()
    {
        NextCommand = new Command(async () => await NextAsync());
        SkipCommand = new Command(async () => await FinishAsync());
    }

    public int Index
    {
        get => _index;
        private set
        {
            _index = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(NextText));
        }
    }

    /// <summary>
    /// With three slides the label switches once Index reaches 2, the last position.
    /// </summary>
    public string NextText => _index == Slides.Count - 1 ? "Начать" : "Дальше";

    private async Task NextAsync()
    {
        if (_index < Slides.Count - 1)
        {
            Index = _index + 1;
            return;
        }

        // On the last slide the Next button behaves exactly like Skip.
        await FinishAsync();
    }

    private static async Task FinishAsync()
    {
        // The flag is written before navigating, so it is stored even when no shell is current and
        // the route is never taken.
        Preferences.Default.Set("Onboarded", true);
        if (Shell.Current is { } shell)
        {
            await shell.GoToAsync("//shield");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
