using System.Windows.Input;
using Microsoft.Maui.Controls;
using DalroTo.Services;

namespace DalroTo.ViewModels;

/// <summary>Экран «Вход»: вход, регистрация и восстановление пароля по коду из письма.</summary>
public sealed class LoginViewModel : FormViewModel
{
    private enum Mode { Login, Register, ForgotRequest, ForgotReset }

    private readonly AuthApiClient _auth;
    private readonly ServerCatalogService _catalog;

    private Mode _mode = Mode.Login;
    private bool _passwordHidden = true;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private string _passwordConfirm = string.Empty;
    private string _resetCode = string.Empty;

    public ICommand SetLoginModeCommand { get; }
    public ICommand SetRegisterModeCommand { get; }
    public ICommand ToggleRevealCommand { get; }
    public ICommand ForgotPasswordCommand { get; }
    public ICommand HaveCodeAlreadyCommand { get; }
    public ICommand BackToLoginCommand { get; }
    public ICommand SubmitCommand { get; }

    public LoginViewModel(AuthApiClient auth, ServerCatalogService catalog)
    {
        _auth = auth;
        _catalog = catalog;

        SetLoginModeCommand = new Command(() => SetMode(Mode.Login));
        SetRegisterModeCommand = new Command(() => SetMode(Mode.Register));
        ForgotPasswordCommand = new Command(() => SetMode(Mode.ForgotRequest));
        BackToLoginCommand = new Command(() => SetMode(Mode.Login));
        ToggleRevealCommand = new Command(() => PasswordHidden = !PasswordHidden);
        HaveCodeAlreadyCommand = new Command(async () => await Shell.Current.GoToAsync("RedeemPage"));
        SubmitCommand = new Command(async () => await SubmitAsync());
    }

    public bool IsLoginMode => _mode == Mode.Login;
    public bool IsRegisterMode => _mode == Mode.Register;
    public bool IsForgotMode => _mode is Mode.ForgotRequest or Mode.ForgotReset;
    public bool ShowNormalForm => !IsForgotMode;
    /// <summary>
    /// Shown on both the sign-in and sign-up forms, hidden during password recovery.
    /// </summary>
    public bool ShowHaveCodeLink => ShowNormalForm;
    public bool ShowResetCodeField => _mode == Mode.ForgotReset;
    public bool ShowPasswordField => _mode != Mode.ForgotRequest;
    public bool ShowPasswordConfirmField => _mode is Mode.Register or Mode.ForgotReset;
    public string PasswordFieldLabel => _mode == Mode.ForgotReset ? "НОВЫЙ ПАРОЛЬ" : "ПАРОЛЬ";

    public string SubmitButtonText => _mode switch
    {
        Mode.Register => "Создать аккаунт",
        Mode.ForgotRequest => "Прислать код",
        Mode.ForgotReset => "Сменить пароль и войти",
        _ => "Войти",
    };

    public string Email
    {
        get => _email;
        set
        {
            _email = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            _password = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public string PasswordConfirm
    {
        get => _passwordConfirm;
        set
        {
            _passwordConfirm = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public string ResetCode
    {
        get => _resetCode;
        set
        {
            _resetCode = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public bool PasswordHidden
    {
        get => _passwordHidden;
        private set
        {
            _passwordHidden = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RevealIcon));
        }
    }

    public string RevealIcon => _passwordHidden ? "ПОКАЗАТЬ" : "СКРЫТЬ";

    /// <summary>
    /// Clears any message from the old mode. Any new property that depends on _mode must also be
    /// announced here.
    /// </summary>
    private void SetMode(Mode mode)
    {
        _mode = mode;
        Message = string.Empty;
        OnPropertyChanged(nameof(IsLoginMode));
        OnPropertyChanged(nameof(IsRegisterMode));
        OnPropertyChanged(nameof(IsForgotMode));
        OnPropertyChanged(nameof(ShowNormalForm));
        OnPropertyChanged(nameof(ShowHaveCodeLink));
        OnPropertyChanged(nameof(ShowResetCodeField));
        OnPropertyChanged(nameof(ShowPasswordField));
        OnPropertyChanged(nameof(ShowPasswordConfirmField));
        OnPropertyChanged(nameof(PasswordFieldLabel));
        OnPropertyChanged(nameof(SubmitButtonText));
    }

    // Проверка полей до любого обращения к серверу; null — всё заполнено верно.
    private string? Validate(string email, string code)
    {
        if (email.Length == 0) return "Введите почту.";
        // Requesting a code needs only the email.
        if (_mode == Mode.ForgotRequest) return null;
        if (_mode == Mode.ForgotReset && code.Length != 6) return "Код — 6 цифр из письма.";
        // Sign-in accepts any non-empty password; sign-up and reset need 8 or more characters and
        // a matching confirmation.
        if (_mode == Mode.Login) return Password.Length == 0 ? "Введите пароль." : null;
        if (Password.Length < 8) return "Пароль — не короче 8 символов.";
        return Password == PasswordConfirm ? null : "Пароли не совпадают.";
    }

    private async Task SubmitAsync()
    {
        // The button stays enabled while busy, so a second tap is ignored here.
        if (IsBusy) return;

        // Only the trimmed copy is checked and sent; the Email field keeps what was typed.
        string email = Email.Trim();
        // Only digits are kept, so "123 456" becomes "123456", which then has to be exactly 6
        // long.
        string code = new(ResetCode.Where(char.IsDigit).ToArray());
        string? invalid = Validate(email, code);
        if (invalid is not null)
        {
            Message = invalid;
            return;
        }

        IsBusy = true;
        // Clears the previous error before the request starts.
        Message = string.Empty;
        try
        {
            switch (_mode)
            {
                case Mode.Login:
                    await _auth.LoginAsync(email, Password);
                    break;
                case Mode.Register:
                    await _auth.RegisterAsync(email, Password);
                    break;
                case Mode.ForgotRequest:
                    await _auth.RequestPasswordResetAsync(email);
                    // SetMode clears the message, so the "code sent" text is set after it. The
                    // return still passes through finally, but skips the refresh and navigation.
                    SetMode(Mode.ForgotReset);
                    Message = $"Код отправлен на {email}. Проверьте и папку «Спам».";
                    return;
                case Mode.ForgotReset:
                    await _auth.ResetPasswordAsync(email, code, Password);
                    break;
            }

            // A token is stored now: the catalog learns the account, and the user returns
            // to where the sign-in was asked for.
            await _catalog.RefreshAsync(true, true, true);
        }
        catch (Exception exception)
        {
            Message = MainViewModel.FriendlyError(exception);
            // On error the user stays on this page with the message.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Runs only after success and after finally has reset IsBusy.
        if (Shell.Current is { } shell)
        {
            await shell.GoToAsync("..");
        }
    }
}
