/*
 * Represents one server row. System.Text.Json fills the JsonPropertyName members from the API
 * response, while JsonIgnore members hold client-side state and display values. Each setter that
 * changes a stored value raises PropertyChanged for itself and for the computed properties it
 * lists, so those bindings refresh together. Parsed parses VlessLink lazily through
 * ProxyLink.TryParse and caches the outcome until VlessLink is reassigned.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Microsoft.Maui.Graphics;

namespace DalroTo.Models;

/// <summary>
/// Одна строка списка серверов. Заполняется из JSON ответа API.
/// </summary>
public class ServerModel : INotifyPropertyChanged
{
    /// <summary>
    /// Both sentinels are negative, so they never collide with a measured round trip. Every switch
    /// on _pingMs tests them before the numeric ranges.
    /// </summary>
    public const int PingUnknown = -1;
    public const int PingTimeout = -2;
    /// <summary>
    /// Returned as CountryKey for every imported server, which puts them all under one key.
    /// </summary>
    public const string ImportedCountry = "Добавленные вами";

    private string _name = "Узел";
    private string _vlessLink = string.Empty;

    [JsonPropertyName("name")]
    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PrimaryLabel));
            OnPropertyChanged(nameof(SecondaryLabel));
        }
    }

    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("vlessLink")]
    public string VlessLink
    {
        get => _vlessLink;
        set
        {
            if (_vlessLink == value) return;
            _vlessLink = value;
            // Clearing both cache fields makes the next read of Parsed parse the new link instead
            // of returning the old result.
            _parsed = null;
            _parseFailed = false;
            OnPropertyChanged(nameof(SecondaryLabel));
            OnPropertyChanged(nameof(EndpointLabel));
        }
    }

    [JsonPropertyName("country")]
    public string Country { get; set; } = string.Empty;

    /// <summary>
    /// The initializers act as defaults when the JSON omits the field.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "direct";

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; } = 100;

    // ---- на клиенте -------------------------------------------------------

    private int _pingMs = PingUnknown;

    [JsonPropertyName("id")]
    public Guid? ServerId { get; set; }

    [JsonIgnore]
    public bool IsImported { get; set; }

    [JsonIgnore]
    public bool IsFromAccount => !IsImported;

    [JsonIgnore]
    public string PrimaryLabel => Name;

    [JsonIgnore]
    public string CountryKey
    {
        get
        {
            if (IsImported) return ImportedCountry;
            // Takes the part before " · ", then strips trailing all-digit or LTE tokens while more
            // than one remains. "Germany 2 LTE · fast" becomes Germany, but a lone 5 stays 5. A
            // blank Name leaves no tokens, so Name itself is returned.
            var toks = Name.Split(" · ")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            while (toks.Count > 1
                   && (toks[^1].All(char.IsDigit) || toks[^1].Equals("LTE", StringComparison.OrdinalIgnoreCase)))
                toks.RemoveAt(toks.Count - 1);
            return toks.Count > 0 ? string.Join(' ', toks) : Name;
        }
    }

    [JsonIgnore]
    public bool IsWhitelist => Name.Contains("белые списки", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string SecondaryLabel =>
        string.IsNullOrWhiteSpace(Country)
            ? Parsed?.ProtocolLabel ?? "неизвестный профиль"
            : $"{Name} · {Parsed?.ProtocolLabel ?? "неизвестный профиль"}";

    [JsonIgnore]
    public string EndpointLabel => Parsed?.Endpoint ?? Host;

    [JsonIgnore]
    public string SourceLabel => IsImported ? "СВОЙ" : string.Empty;

    [JsonIgnore]
    public int PingMs
    {
        get => _pingMs;
        set
        {
            if (_pingMs == value) return;
            _pingMs = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PingText));
            OnPropertyChanged(nameof(PingColor));
            OnPropertyChanged(nameof(QualityText));
        }
    }

    /// <summary>
    /// Plain auto-properties with no change notification, unlike PingMs.
    /// </summary>
    [JsonIgnore] public bool IsPinging { get; set; }
    [JsonIgnore] public int PingFailures { get; set; }

    [JsonIgnore]
    public string PingText => _pingMs switch
    {
        PingTimeout => "недоступна",
        PingUnknown => "—",
        _ => $"{_pingMs} мс"
    };

    [JsonIgnore]
    public Color PingColor => _pingMs switch
    {
        PingUnknown => Color.FromArgb("#54545C"),
        PingTimeout => Color.FromArgb("#E0503A"),
        < 150 => Color.FromArgb("#2FD08A"),
        < 400 => Color.FromArgb("#EDA53C"),
        _ => Color.FromArgb("#E0503A")
    };

    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowGlobe));
            OnPropertyChanged(nameof(ShowCheck));
        }
    }

    private string _icon;

    [JsonPropertyName("icon")]
    public string Icon
    {
        get => _icon;
        set
        {
            if (_icon == value) return;
            _icon = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasIcon));
            OnPropertyChanged(nameof(ShowGlobe));
            OnPropertyChanged(nameof(ShowCheck));
        }
    }

    [JsonIgnore]
    public bool HasIcon => !string.IsNullOrWhiteSpace(_icon);

    /// <summary>
    /// With no icon, exactly one of ShowGlobe and ShowCheck is true, depending on selection. With
    /// an icon, both are false.
    /// </summary>
    [JsonIgnore]
    public bool ShowGlobe => !HasIcon && !_isSelected;

    [JsonIgnore]
    public bool ShowCheck => !HasIcon && _isSelected;

    private bool _isSelected;

    [JsonIgnore]
    public string QualityText
    {
        get
        {
            // A demoted server shows its fixed notice whatever the ping is. Otherwise 80 ms gives
            // the first quality text, 180 the second and 300 the last.
            if (_demoted) return "у вашего оператора сейчас не работает";
            return _pingMs switch
            {
                PingUnknown => "проверяем…",
                PingTimeout => "не отвечает",
                < 100 => "отличное соединение",
                < 250 => "хорошее соединение",
                _ => "медленное соединение"
            };
        }
    }

    private bool _demoted;

    [JsonPropertyName("demoted")]
    public bool Demoted
    {
        get => _demoted;
        set
        {
            if (_demoted == value) return;
            _demoted = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(QualityText));
        }
    }

    private DalroTo.Services.ProxyLink? _parsed;
    private bool _parseFailed;

    [JsonIgnore]
    public DalroTo.Services.ProxyLink? Parsed
    {
        get
        {
            // The first read calls TryParse. A failure sets _parseFailed, so later reads skip
            // TryParse and return whatever _parsed holds.
            if (_parsed == null && !_parseFailed
                && !DalroTo.Services.ProxyLink.TryParse(VlessLink, out _parsed, out _))
                _parseFailed = true;
            return _parsed;
        }
    }

    [JsonIgnore]
    public string Key => IsImported ? "local:" + Parsed?.ProfileKey : "api:" + Name;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when a setter calls this with no
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
