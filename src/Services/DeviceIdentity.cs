using System.Text;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

public static class DeviceIdentity
{
    private const string Key = "DeviceKey";
    private static string? _fingerprint;

    public static string Id
    {
        get
        {
            var id = Preferences.Default.Get(Key, string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                Preferences.Default.Set(Key, id);
            }

            return id;
        }
    }

    /// <summary>
    /// One-way SHA-256 hash of the SIM IMSI. Empty when the IMSI can't be read.
    /// </summary>
    public static string Fingerprint
    {
        get
        {
            if (_fingerprint != null)
                return _fingerprint;
            try
            {
#if ANDROID
                var imsi = AndroidIdentity.ReadImsi();
#else
                string? imsi = null;
#endif
                _fingerprint = string.IsNullOrWhiteSpace(imsi)
                    ? string.Empty
                    : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        Encoding.UTF8.GetBytes("doberman-trial:" + imsi))).ToLowerInvariant();
            }
            catch
            {
                _fingerprint = string.Empty;
            }

            return _fingerprint;
        }
    }

    public static string Carrier
    {
        get
        {
            try
            {
#if ANDROID
                return AndroidIdentity.ReadCarrier();
#else
                return string.Empty;
#endif
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>Manufacturer + model for the device list, characters outside printable ASCII replaced by '?'.</summary>
    public static string Name
    {
        get
        {
            try
            {
                var raw = (DeviceInfo.Current.Manufacturer + " " + DeviceInfo.Current.Model).Trim();
                var sb = new StringBuilder();
                foreach (var c in raw)
                    sb.Append(c is >= ' ' and <= '~' ? c : '?');
                return sb.Length == 0 ? "Android" : sb.ToString();
            }
            catch
            {
                return "Android";
            }
        }
    }
}
