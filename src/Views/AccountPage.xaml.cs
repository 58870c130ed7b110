/*
 * Backs the account screen. The constructor loads the page's markup and makes the given
 * AccountViewModel its binding context, and each time the page appears it starts a refresh of that
 * view model without waiting for it. The remaining static methods are accessors over that view
 * model: getters return a property value paired with a validity flag, three setters write Email or
 * HasActiveAccess, and each Source method returns the view model itself. Every getter and setter
 * treats a null view model as "no value". Several getters read the same property under numbered
 * names, so renaming or retyping a view-model property touches each of them.
 */
using DalroTo;
using DalroTo.ViewModels;
using Microsoft.Maui.Controls;
using DalroTo.Services;

namespace DalroTo.Views;

public partial class AccountPage : global::Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Holds the same instance that is assigned to BindingContext, so OnAppearing refreshes the
    /// object the page is bound to. Assigning a different BindingContext later would not change
    /// this field.
    /// </summary>
    private readonly AccountViewModel _vm;

    /// <summary>
    /// vm must not be null, because OnAppearing calls RefreshAsync through the field without a
    /// check.
    /// </summary>
    public AccountPage(AccountViewModel vm)
    {
        // Runs before BindingContext is set so the controls declared in the markup exist by the
        // time the binding context is applied to them.
        InitializeComponent();
        // The chained assignment stores vm in the field and in BindingContext in one step, which
        // keeps the two references identical from the start.
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Called on every appearance, not only the first, so the account data is reloaded whenever the
    /// user comes back to this page.
    /// </summary>
    protected override void OnAppearing()
    {
        // Keeps the base ContentPage appearing behaviour before the refresh is started.
        base.OnAppearing();
        // The discard starts RefreshAsync and returns at once, so the page shows its current
        // values while the refresh runs. Exceptions from the task are not observed here.
        _ = _vm.RefreshAsync();
    }

    /// <summary>
    /// For a present view model this yields (Email, true). For null it yields default, which is
    /// (null, false), so IsValid tells a missing view model apart from an Email that is itself
    /// null.
    /// </summary>
    private static (string Value, bool IsValid) GetEmail(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.Email, true) :
default;
    }

    /// <summary>
    /// Writes an edited value back into Email. A null view model makes this a no-op instead of
    /// throwing.
    /// </summary>
    private static void SetEmail(global::DalroTo.ViewModels.AccountViewModel viewModel, string value) {
        if (viewModel == null) {
            return ;
        }
        viewModel.Email = value;
    }

    /// <summary>
    /// Returns the object the Email getter reads from, which is the view model itself and may be
    /// null.
    /// </summary>
    private static object GetEmailSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// The flag matters for booleans: a missing view model gives (false, false), while a view model
    /// without access gives (false, true).
    /// </summary>
    private static (bool Value, bool IsValid) GetHasActiveAccess(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasActiveAccess, true) :
default;
    }

    /// <summary>
    /// Writes HasActiveAccess. SetHasActiveAccess2 and SetHasActiveAccess3 perform the same write,
    /// so all three change one property.
    /// </summary>
    private static void SetHasActiveAccess(global::DalroTo.ViewModels.AccountViewModel viewModel, bool value) {
        if (viewModel == null) {
            return ;
        }
        viewModel.HasActiveAccess = value;
    }

    private static object GetHasActiveAccessSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// StatusLine has a getter but no setter here, so values only flow from the view model outward.
    /// </summary>
    private static (string Value, bool IsValid) GetStatusLine(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.StatusLine, true) :
default;
    }

    /// <summary>
    /// Like the other Source methods, this hands back the view model unchanged, including null.
    /// </summary>
    private static object GetStatusLineSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns the LoginCommand object. A null view model yields (null, false), so there is no
    /// command to invoke.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetLoginCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.LoginCommand, true) :
default;
    }

    private static object GetLoginCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// IsGuest is read-only here. A null view model gives (false, false), not a guest state.
    /// </summary>
    private static (bool Value, bool IsValid) GetIsGuest(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.IsGuest, true) :
default;
    }

    private static object GetIsGuestSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// ShowSubscriptionCard is read by eight getters, from this one through
    /// GetShowSubscriptionCard8, and all of them return the same value for a given view model.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCardSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns SubscriptionTitle, or (null, false) when there is no view model.
    /// </summary>
    private static (string Value, bool IsValid) GetSubscriptionTitle(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.SubscriptionTitle, true) :
default;
    }

    private static object GetSubscriptionTitleSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// HasDaysLeft is also read by GetHasDaysLeft2. Both return (false, false) for a null view
    /// model.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasDaysLeft(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasDaysLeft, true) :
default;
    }

    private static object GetHasDaysLeftSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns DaysLeftText as it is. No formatting of the day count happens in this class.
    /// </summary>
    private static (string Value, bool IsValid) GetDaysLeftText(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.DaysLeftText, true) :
default;
    }

    private static object GetDaysLeftTextSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Color is a reference type, so the default result for a null view model is (null, false).
    /// GetDaysColor2 reads the same DaysColor property.
    /// </summary>
    private static (global::Microsoft.Maui.Graphics.Color Value, bool IsValid) GetDaysColor(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.DaysColor, true) :
default;
    }

    private static object GetDaysColorSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns SubscriptionUntilText unchanged, or (null, false) without a view model.
    /// </summary>
    private static (string Value, bool IsValid) GetSubscriptionUntilText(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.SubscriptionUntilText, true) :
default;
    }

    private static object GetSubscriptionUntilTextSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// DaysProgress is returned as-is with no clamping here. A null view model gives (0.0, false),
    /// so a reader relying on IsValid can tell that apart from real zero progress.
    /// </summary>
    private static (double Value, bool IsValid) GetDaysProgress(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.DaysProgress, true) :
default;
    }

    private static object GetDaysProgressSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Reads DaysColor again, so it always matches GetDaysColor for the same view model.
    /// </summary>
    private static (global::Microsoft.Maui.Graphics.Color Value, bool IsValid) GetDaysColor2(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.DaysColor, true) :
default;
    }

    private static object GetDaysColor2Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns SubscriptionText, which is a separate property from SubscriptionTitle and
    /// SubscriptionUntilText.
    /// </summary>
    private static (string Value, bool IsValid) GetSubscriptionText(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.SubscriptionText, true) :
default;
    }

    private static object GetSubscriptionTextSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Same HasDaysLeft read as GetHasDaysLeft. Changing that property's type affects both getters.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasDaysLeft2(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasDaysLeft, true) :
default;
    }

    private static object GetHasDaysLeft2Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns the RedeemCommand object without invoking it.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetRedeemCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.RedeemCommand, true) :
default;
    }

    private static object GetRedeemCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Third read of HasActiveAccess. With GetHasActiveAccess3, four getters return this one value.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasActiveAccess2(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasActiveAccess, true) :
default;
    }

    /// <summary>
    /// Same null-guarded write as SetHasActiveAccess. A value set through any of the three setters
    /// is seen by all four HasActiveAccess getters.
    /// </summary>
    private static void SetHasActiveAccess2(global::DalroTo.ViewModels.AccountViewModel viewModel, bool value) {
        if (viewModel == null) {
            return ;
        }
        viewModel.HasActiveAccess = value;
    }

    private static object GetHasActiveAccess2Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns BuyCommand. Any rule about when buying is offered is not applied here.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetBuyCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.BuyCommand, true) :
default;
    }

    private static object GetBuyCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// HasBuy is a separate flag from the command and from HasActiveAccess, and it is read
    /// independently of both.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasBuy(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasBuy, true) :
default;
    }

    private static object GetHasBuySource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Fourth read of HasActiveAccess. A null view model gives (false, false).
    /// </summary>
    private static (bool Value, bool IsValid) GetHasActiveAccess3(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasActiveAccess, true) :
default;
    }

    /// <summary>
    /// Third setter for HasActiveAccess, with the same early return on null.
    /// </summary>
    private static void SetHasActiveAccess3(global::DalroTo.ViewModels.AccountViewModel viewModel, bool value) {
        if (viewModel == null) {
            return ;
        }
        viewModel.HasActiveAccess = value;
    }

    private static object GetHasActiveAccess3Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns HasReferral. A null view model gives (false, false).
    /// </summary>
    private static (bool Value, bool IsValid) GetHasReferral(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasReferral, true) :
default;
    }

    private static object GetHasReferralSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns ReferralText unchanged, or (null, false) without a view model.
    /// </summary>
    private static (string Value, bool IsValid) GetReferralText(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ReferralText, true) :
default;
    }

    private static object GetReferralTextSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns ShareReferralCommand as an ICommand without invoking it.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetShareReferralCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShareReferralCommand, true) :
default;
    }

    private static object GetShareReferralCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// HasMenu is read-only here and defaults to false when there is no view model.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasMenu(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasMenu, true) :
default;
    }

    private static object GetHasMenuSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Second of the eight ShowSubscriptionCard readers.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard2(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCard2Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns DevicesCommand, or (null, false) without a view model.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetDevicesCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.DevicesCommand, true) :
default;
    }

    private static object GetDevicesCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Third ShowSubscriptionCard reader. It gives the same result as GetShowSubscriptionCard for
    /// the same view model.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard3(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCard3Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Fourth ShowSubscriptionCard reader.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard4(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCard4Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns AccountSettingsCommand without invoking it.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetAccountSettingsCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.AccountSettingsCommand, true) :
default;
    }

    private static object GetAccountSettingsCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Fifth ShowSubscriptionCard reader.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard5(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCard5Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Sixth ShowSubscriptionCard reader.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard6(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCard6Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns LinkTelegramCommand. How the link is made is left to the view model.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetLinkTelegramCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.LinkTelegramCommand, true) :
default;
    }

    private static object GetLinkTelegramCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Seventh ShowSubscriptionCard reader.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard7(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCard7Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// HasSupport is also read by GetHasSupport2. Both return (false, false) for a null view model.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasSupport(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasSupport, true) :
default;
    }

    private static object GetHasSupportSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns SupportCommand, or (null, false) without a view model.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetSupportCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.SupportCommand, true) :
default;
    }

    private static object GetSupportCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Second HasSupport reader, identical in result to GetHasSupport.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasSupport2(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasSupport, true) :
default;
    }

    private static object GetHasSupport2Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// HasTerms is also read by GetHasTerms2.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasTerms(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasTerms, true) :
default;
    }

    private static object GetHasTermsSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns TermsCommand without invoking it.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetTermsCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.TermsCommand, true) :
default;
    }

    private static object GetTermsCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Second HasTerms reader, identical in result to GetHasTerms.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasTerms2(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasTerms, true) :
default;
    }

    private static object GetHasTerms2Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// HasPrivacy has a single reader, unlike HasSupport and HasTerms.
    /// </summary>
    private static (bool Value, bool IsValid) GetHasPrivacy(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.HasPrivacy, true) :
default;
    }

    private static object GetHasPrivacySource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns PrivacyCommand, or (null, false) without a view model.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetPrivacyCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.PrivacyCommand, true) :
default;
    }

    private static object GetPrivacyCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns LogoutCommand. Nothing in this class clears page state after logout; OnAppearing's
    /// refresh is the only reload shown here.
    /// </summary>
    private static (global::System.Windows.Input.ICommand Value, bool IsValid) GetLogoutCommand(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.LogoutCommand, true) :
default;
    }

    private static object GetLogoutCommandSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Eighth and last ShowSubscriptionCard reader.
    /// </summary>
    private static (bool Value, bool IsValid) GetShowSubscriptionCard8(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.ShowSubscriptionCard, true) :
default;
    }

    private static object GetShowSubscriptionCard8Source(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }

    /// <summary>
    /// Returns VersionText as supplied by the view model, or (null, false) when none is present.
    /// </summary>
    private static (string Value, bool IsValid) GetVersionText(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel != null ?(viewModel.VersionText, true) :
default;
    }

    /// <summary>
    /// Last Source method. Like the others, it returns the view model itself so a reader can find
    /// the object the VersionText value came from.
    /// </summary>
    private static object GetVersionTextSource(global::DalroTo.ViewModels.AccountViewModel viewModel) {
        return viewModel;
    }
}
