/*
 * XAML extension that returns LocalizationManager's text for Key as a plain string when the markup
 * loads.
 */
using DalroTo.Resources.Strings;

namespace DalroTo.Views.Components;

/// <summary>{lang:Loc Key=...}: текст интерфейса из LocalizationManager.</summary>
[AcceptEmptyServiceProvider]
public sealed class LocExtension : IMarkupExtension<string>
{
    public string Key { get; set; } = "";

    public string ProvideValue(IServiceProvider serviceProvider) => LocalizationManager.Instance[Key];

    /// <summary>
    /// The non-generic interface member forwards to the typed one.
    /// </summary>
    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
