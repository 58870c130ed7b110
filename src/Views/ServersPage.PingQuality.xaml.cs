/*
 * Turns a server's ping time in milliseconds into a quality label and colour for the servers page,
 * picking the band by fixed thresholds.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using System.Text.Json;
using DalroTo.Models;
using DalroTo.Services;
using DalroTo.Resources.Strings;

namespace DalroTo.Views;

public partial class ServersPage : ContentPage
{
    // ── Escala de qualidade de ping ──────────────────────────────────────────
    private static (string Text, Color Color) GetPingQuality(int ms)
    {
        // Hex colour strings, parsed by Color.FromArgb each time a band is chosen.
        const string purple    = "#8B5CF6";
        const string greenLine = "#22C55E";
        const string blueSig   = "#3C82F6";
        const string redSlow   = "#EF4444";
        const string yellowOk  = "#EAB308";
        const string gray      = "#6B6B80";

        // Arms are tested top to bottom, so each bound is an inclusive upper limit. For example,
        // 45 fails <= 44 and matches <= 79, giving "Bom". Zero or negative reads as offline, and
        // anything over 210 falls to the last arm, which shares the offline gray.
        return ms switch
        {
            <= 0   => (LocalizationManager.Instance["ServersOffline"], Color.FromArgb(gray)),
            <= 16  => ("Perfeito",      Color.FromArgb(blueSig)),
            <= 44  => ("Excelente",     Color.FromArgb(purple)),
            <= 79  => ("Bom",           Color.FromArgb(greenLine)),
            <= 140 => ("Ok",            Color.FromArgb(yellowOk)),
            <= 210 => (LocalizationManager.Instance["ServersSlowLoad"], Color.FromArgb(redSlow)),
            _      => (LocalizationManager.Instance["ServersSlowest"],  Color.FromArgb(gray))
        };
    }
}
