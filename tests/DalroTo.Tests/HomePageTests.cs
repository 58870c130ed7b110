/*
 * Builds ConnectPage over the shared MainViewModel and checks the real visual tree. It shows which
 * home block is visible by the buttons found on screen, and it taps the stats toggle as a user
 * would. Sync and clicks run on the host's UI thread, followed by running it until idle, so
 * bindings settle before the tree is read.
 */
using System.Reflection;
using DalroTo.Host;
using DalroTo.Services;
using DalroTo.ViewModels;
using DalroTo.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Xunit;

namespace DalroTo.Tests;

public class HomePageTests
{
    // Each home state's block, told by the button only it has.
    private static readonly string[] Blocks = ["Войти", "Подтвердить", "Ввести код доступа", "Включить защиту"];

    /// <summary>
    /// The page must be created on the host's UI thread, with the view model from the container.
    /// </summary>
    private static ConnectPage NewPage() => HostPlatform.Invoke(() => new ConnectPage(AppServices.Get<MainViewModel>()));

    [Fact]
    public async Task EachHomeStateShowsItsBlock()
    {
        var page = NewPage();
        var catalog = AppServices.Get<ServerCatalogService>();
        await TestEnvironment.SignOutAsync();
        await HostPlatform.InvokeAsync(() => catalog.RefreshAsync(true, true, true));
        HostPlatform.RunUntilIdle();
        // Intersect keeps only the four block buttons, so a single-item result means exactly one
        // block is visible.
        Assert.Equal(["Войти"], Shown(page).Intersect(Blocks));

        // Signed in, e-mail unconfirmed: the code from the letter, typed into the tile.
        var email = await TestEnvironment.NewAccountAsync();
        await HostPlatform.InvokeAsync(() => catalog.RefreshAsync(true, true, true));
        HostPlatform.RunUntilIdle();
        Assert.Equal(["Подтвердить"], Shown(page).Intersect(Blocks));
        HostPlatform.Invoke(() =>
        {
            // Types the mailed code into the entry with placeholder "123456", then clicks
            // "Подтвердить" through IButton. The click runs on the UI thread, and the run until
            // idle after it lets the confirmation finish.
            Find<Entry>(page, e => e.Placeholder == "123456").Text = TestEnvironment.Store.LastCode(email);
            ((IButton)Find<Button>(page, b => b.Text == "Подтвердить")).Clicked();
        });
        HostPlatform.RunUntilIdle();
        // A confirmed account without access moves to the redeem-code block.
        Assert.Equal(["Ввести код доступа"], Shown(page).Intersect(Blocks));

        TestEnvironment.Store.GrantAccess(email, DateTimeOffset.UtcNow.AddDays(30));
        await HostPlatform.InvokeAsync(() => catalog.RefreshAsync(true, true, true));
        HostPlatform.RunUntilIdle();
        Assert.Equal(["Включить защиту"], Shown(page).Intersect(Blocks));
        Assert.True(page.FindByName<Grid>("ReadyGrid").IsVisible);
    }

    [Fact]
    public void StatsToggleShowsTheGraphAndIsRemembered()
    {
        // Stored as false first, so the graph starts hidden regardless of earlier tests.
        Preferences.Default.Set("ShowSpeedGraph", false);
        var page = NewPage();
        var graph = page.FindByName<GraphicsView>("GraphView");
        var toggle = page.FindByName<Label>("GraphToggle");
        Assert.False(graph.IsVisible);

        Tap(toggle);
        Assert.True(graph.IsVisible);
        Assert.Equal("скрыть график", toggle.Text);
        // A new page reads the stored choice, so the toggle must have persisted it.
        Assert.True(NewPage().FindByName<GraphicsView>("GraphView").IsVisible);

        Tap(toggle);
        Assert.False(graph.IsVisible);
        Assert.Equal("показать график", toggle.Text);
        Assert.False(NewPage().FindByName<GraphicsView>("GraphView").IsVisible);
    }

    // Texts of the buttons on screen: the element and all its parents visible.
    private static IEnumerable<string> Shown(IVisualTreeElement element) =>
        element is VisualElement { IsVisible: false } ? [] :
        (element is Button button ? [button.Text] : Enumerable.Empty<string>())
            .Concat(element.GetVisualChildren().SelectMany(Shown));

    /// <summary>
    /// First throws if no descendant of type T matches.
    /// </summary>
    private static T Find<T>(IVisualTreeElement element, Func<T, bool> match) =>
        element.GetVisualTreeDescendants().OfType<T>().First(match);

    // A tap on the element reaches the nearest tap recognizer above it, as on screen.
    private static void Tap(Element element) => HostPlatform.Invoke(() =>
    {
        // Walks up the parents until a view with a tap recognizer is found.
        var view = (View)element;
        while (!view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            view = (View)view.Parent;
        // SendTapped is non-public, so it is invoked by reflection with the found view and a null
        // parameter.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(view.GestureRecognizers.OfType<TapGestureRecognizer>().First(), [view, null]);
    });
}
