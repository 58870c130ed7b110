/*
 * Registers the detail-page routes and keeps every shown page in a centred column by adjusting its
 * side padding. On the first navigation only, it sends users who have not finished onboarding to
 * the onboarding page. Incoming links reach HandlePendingLink in two ways: from the LinkReceived
 * event, or after each navigation. A successful import then switches to the servers tab.
 */
using DalroTo.Services;
using DalroTo.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace DalroTo;

public partial class AppShell : Microsoft.Maui.Controls.Shell
{
    private bool _onboardingChecked;

    private const double DesktopColumn = 560;
    private const double WideSide = 48;
    private const double WideFrom = 1000;

    /// <summary>
    /// Pages already hooked. This keeps the SizeChanged handler to one per page.
    /// </summary>
    private readonly HashSet<Page> _fitted = new();

    public AppShell()
    {
        InitializeComponent();
        Routing.RegisterRoute("AuthPage", typeof(AuthPage));
        Routing.RegisterRoute("RedeemPage", typeof(RedeemPage));
        Routing.RegisterRoute("OnboardingPage", typeof(OnboardingPage));
        Routing.RegisterRoute("AddServerPage", typeof(AddServerPage));
        Routing.RegisterRoute("SplitTunnelPage", typeof(SplitTunnelPage));
        Routing.RegisterRoute("DiagnosticsPage", typeof(DiagnosticsPage));
        Routing.RegisterRoute("AccountSettingsPage", typeof(AccountSettingsPage));
        Routing.RegisterRoute("DevicesPage", typeof(DevicesPage));
        IncomingLinkService.LinkReceived += OnLinkReceived;
    }

    private void KeepPhoneColumn(Page page)
    {
        if (page is null || !_fitted.Add(page))
        {
            return;
        }

        void Fit()
        {
            // Width 800 gives (800 - 560) / 2 = 120 per side, 500 gives 0, and 1000 or more gives
            // a fixed 48.
            double side = page.Width < WideFrom
                ? Math.Max(0, (page.Width - DesktopColumn) / 2)
                : WideSide;
            page.Padding = new Thickness(side, page.Padding.Top, side, page.Padding.Bottom);
        }

        page.SizeChanged += (_, _) => Fit();
        Fit();
    }

    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);
        KeepPhoneColumn(CurrentPage);
        // On the onboarding branch this navigation skips link handling. Any pending link then
        // waits for a later navigation.
        if (!_onboardingChecked)
        {
            _onboardingChecked = true;
            if (!Preferences.Default.Get("Onboarded", false))
            {
                Dispatcher.Dispatch(async () => await GoToAsync("OnboardingPage"));
                return;
            }
        }

        Dispatcher.Dispatch(HandlePendingLink);
    }

    private void OnLinkReceived(object? sender, EventArgs e)
    {
        // Marshals to the main thread because the handler reads CurrentPage and navigates.
        MainThread.BeginInvokeOnMainThread(HandlePendingLink);
    }

    private async void HandlePendingLink()
    {
        // Returning before TakePending leaves the link for a later call, once a normal page is
        // showing.
        if (CurrentPage is OnboardingPage || CurrentPage is null)
        {
            return;
        }

        var link = IncomingLinkService.TakePending();
        if (link is null)
        {
            return;
        }

        if (await ImportFlow.ImportAsync(link, true))
        {
            await GoToAsync("//servers");
        }
    }
}
