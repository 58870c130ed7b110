// Stand-in for the Windows host's screen: draws the current page as plain text, one element a
// line, and numbers every element that takes input so a typed command can name it.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace DalroTo.Host;

/// <summary>An element of the last drawn page that takes input.</summary>
internal sealed record HostInput(int Number, string Kind, string Caption, View Element);

internal sealed class PageText
{
    // Rows made from an ItemTemplate live as long as their list, so a row keeps its number's element.
    private static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> Rows = new();

    private readonly StringBuilder _text = new();

    public List<HostInput> Inputs { get; } = new();

    public string Text => _text.ToString();

    public static PageText Draw(Shell shell)
    {
        var draw = new PageText();
        var page = shell.CurrentPage;
        draw.Line(0, "tabs: " + string.Join(" | ", Tabs(shell).Select(t =>
            $"{t.Section.Title} [{t.Route}]{(shell.CurrentItem?.CurrentItem == t.Section ? "*" : "")}")));
        draw.Line(0, $"== {(string.IsNullOrWhiteSpace(page.Title) ? page.GetType().Name : page.Title)} ==");
        draw.Walk(page, 0, false);
        return draw;
    }

    /// <summary>The shell's tabs; a tab made of one content goes by that content's route.</summary>
    internal static List<(ShellSection Section, string Route)> Tabs(Shell shell) =>
        shell.Items.SelectMany(i => i.Items)
            .Select(s => (s, s.Items.Count == 1 ? s.Items[0].Route : s.Route))
            .ToList();

    private void Walk(Element element, int indent, bool quiet)
    {
        if (element is VisualElement { IsVisible: false })
        {
            return;
        }
        switch (element)
        {
            case View v and IButton:
                Input(indent, "button", Caption(v), v, $"button: {Caption(v)}");
                return;
            case InputView input:
                var placeholder = input.Placeholder ?? string.Empty;
                var value = input is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text;
                Input(indent, "entry", placeholder, input, $"{(input is SearchBar ? "search" : "entry")} \"{placeholder}\": {value}");
                return;
            case Switch sw:
                var swCaption = Around(sw);
                Input(indent, "switch", swCaption, sw, $"switch {(sw.IsToggled ? "on" : "off")} — {swCaption}");
                return;
            case CheckBox box:
                var boxCaption = Around(box);
                Input(indent, "check", boxCaption, box, $"check [{(box.IsChecked ? "x" : " ")}] — {boxCaption}");
                return;
            case View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                Input(indent, "tap", Texts(v), v, $"tap: {Texts(v)}");
                Children(v, indent + 1, true);
                return;
            case Label label:
                if (!quiet && LabelText(label) is { Length: > 0 } text)
                {
                    Line(indent, text);
                }
                return;
            case ActivityIndicator { IsRunning: true }:
                Line(indent, "(busy)");
                return;
            case ItemsView list:
                List(list, indent, quiet);
                return;
            default:
                Children(element, indent, quiet);
                return;
        }
    }

    private void Children(Element element, int indent, bool quiet)
    {
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList())
        {
            Walk(child, indent, quiet);
        }
    }

    private void List(ItemsView list, int indent, bool quiet)
    {
        if (list is StructuredItemsView { Header: Element header })
        {
            Walk(header, indent, quiet);
        }
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        var rows = Rows.GetOrCreateValue(list);
        foreach (var gone in rows.Keys.Except(items).ToList())
        {
            rows.Remove(gone);
        }
        foreach (var item in items)
        {
            if (!rows.TryGetValue(item, out var row))
            {
                row = Row(list, item);
                rows[item] = row;
            }
            if (row.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                Walk(row, indent + 1, quiet);
            }
            else
            {
                Line(indent + 1, "- " + Texts(row));
                Children(row, indent + 2, true);
            }
        }
    }

    private static View Row(ItemsView list, object item)
    {
        var view = (View)list.ItemTemplate!.CreateContent();
        view.BindingContext = item;
        view.Parent = list;
        return view;
    }

    private void Input(int indent, string kind, string caption, View element, string line)
    {
        var number = Inputs.Count + 1;
        Inputs.Add(new HostInput(number, kind, caption, element));
        Line(indent, $"[{number}] {line}{(element.IsEnabled ? "" : " (disabled)")}");
    }

    private void Line(int indent, string text) =>
        _text.Append(' ', indent * 2).Append(text.ReplaceLineEndings(" ")).Append('\n');

    private static string Caption(View button) => button switch
    {
        Button b => b.Text ?? string.Empty,
        _ => Texts(button),
    };

    // The texts beside a switch or a check box: what its row says.
    private static string Around(View view) =>
        view.Parent is Element parent ? Texts(parent) : string.Empty;

    /// <summary>The visible texts inside an element, joined.</summary>
    internal static string Texts(Element element)
    {
        var texts = new List<string>();
        void Collect(Element e)
        {
            if (e is VisualElement { IsVisible: false })
            {
                return;
            }
            if (e is Label label && LabelText(label) is { Length: > 0 } text)
            {
                texts.Add(text);
            }
            else if (e is Button { Text.Length: > 0 } button)
            {
                texts.Add(button.Text);
            }
            foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
            {
                Collect(child);
            }
        }
        Collect(element);
        return string.Join(" · ", texts.Select(t => t.ReplaceLineEndings(" ").Trim()));
    }

    private static string LabelText(Label label) => (label.Text ?? string.Empty).Trim();
}
