/*
 * Shows a rest overlay for one profile, with a live resource-stats line and an optional game HUD
 * readout. UpdateLiveMetrics rebuilds the text on each call. It switches the heading, HUD box and
 * title between normal and dead styling by reusing shared frozen brushes. Pressing the wake
 * button, double-clicking or closing the window by any other route calls the supplied wake
 * callback. CloseSilently closes the window without calling it. The _suppressWakeOnClose flag
 * decides whether OnClosed calls the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace IxveRo.Manager.Windows;

public partial class RestCurtainWindow : Window
{
    private readonly string _profileId;
    private string _displayName;
    private readonly Action _onWakeRequested;
    /// <summary>
    /// Once this is true, OnClosed skips the callback; it is set before any callback runs and
    /// before a silent close.
    /// </summary>
    private bool _suppressWakeOnClose;

    // Pre-allocate frozen brushes once so UpdateLiveMetrics can swap brush references
    // instead of allocating new SolidColorBrush instances on every update.
    private static readonly SolidColorBrush NormalHeadingBrush = CreateFrozenBrush(0xF1, 0xF5, 0xF9);
    private static readonly SolidColorBrush DeadHeadingBrush = CreateFrozenBrush(0xFD, 0xA4, 0xAF);
    private static readonly SolidColorBrush NormalHudBgBrush = CreateFrozenBrush(0x0A, 0x16, 0x26);
    private static readonly SolidColorBrush NormalHudBorderBrush = CreateFrozenBrush(0x1E, 0x3A, 0x5F);
    private static readonly SolidColorBrush NormalHudTextBrush = CreateFrozenBrush(0x86, 0xEF, 0xAC);
    private static readonly SolidColorBrush DeadHudBgBrush = CreateFrozenBrush(0x45, 0x0A, 0x1A);
    private static readonly SolidColorBrush DeadHudBorderBrush = CreateFrozenBrush(0xF4, 0x3F, 0x5E);
    private static readonly SolidColorBrush DeadHudTextBrush = CreateFrozenBrush(0xFE, 0xCD, 0xD3);

    /// <summary>
    /// A frozen brush is read-only, so one static instance can be shared by every window and
    /// assigned repeatedly without copying.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Owns one rest overlay per session; onWakeRequested runs at most once per wake action, since
    /// every exit path sets or checks _suppressWakeOnClose first.
    /// </summary>
    public RestCurtainWindow(string profileId, string displayName, Action onWakeRequested)
    {
        InitializeComponent();
        _profileId = profileId;
        _displayName = displayName;
        _onWakeRequested = onWakeRequested;
        var locService = Services.LocalizationService.Current;
        // The same key and fallback are looked up again in UpdateProfileLabel and
        // UpdateLiveMetrics, so the heading can return to this title after a dead state.
        var title = locService.Get("window.restTitle", "พักจอ · ประหยัดทรัพยากร");
        CurtainHeading.Text = title;
        Title = $"{title} — {profileId} ({displayName})";
        CurtainProfile.Text = $"{profileId} • {displayName}";
        WakeBtn.Content = locService.Get("window.wakeNowBtn", "คืนภาพทันที");
    }

    public void UpdateProfileLabel(string profileId, string displayName)
    {
        // Only the display name is stored; the profile id passed here updates the labels, while
        // later titles still use _profileId from the constructor.
        _displayName = displayName;
        var title = Services.LocalizationService.Current.Get("window.restTitle", "พักจอ · ประหยัดทรัพยากร");
        Title = $"{title} — {profileId} ({displayName})";
        CurtainProfile.Text = $"{profileId} • {displayName}";
    }

    public void UpdateLiveMetrics(
        string ramLabel,
        string cpuLabel,
        bool isMuted,
        int cpuCapBasisPoints = 0,
        Services.GameHudSnapshot? hud = null)
    {
        // A blank label or "—" becomes a placeholder, so the line always keeps its fixed four-part
        // shape.
        var ramText = string.IsNullOrWhiteSpace(ramLabel) || ramLabel == "—" ? "RAM —" : $"RAM {ramLabel}";
        var cpuText = string.IsNullOrWhiteSpace(cpuLabel) || cpuLabel == "—" ? "CPU —" : $"CPU {cpuLabel}";
        // The cap is in hundredths of a percent: 2550 shows as 25.5% and 2500 as 25% because of
        // the 0.# format. Zero or negative values show EcoQoS instead.
        var capText = cpuCapBasisPoints > 0 ? $"เพดาน CPU {cpuCapBasisPoints / 100.0:0.#}%" : "EcoQoS";
        var muteText = isMuted ? "ปิดเสียงแล้ว" : "เปิดเสียงอยู่";
        CurtainStats.Text = $"{ramText}  •  {cpuText}  •  {capText}  •  {muteText}";

        // The HUD box appears when the HUD was detected or the character is dead, even if
        // detection failed; otherwise it is collapsed.
        if (hud is not null && (hud.HudDetected || hud.IsDead))
        {
            HudBox.Visibility = Visibility.Visible;
            var hpText = hud.Hp is not null && hud.MaxHp is not null
                ? $"HP {hud.Hp.Value:N0} / {hud.MaxHp.Value:N0}"
                : "HP —";
            var spText = hud.Sp is not null && hud.MaxSp is not null
                ? $"SP {hud.Sp.Value:N0} / {hud.MaxSp.Value:N0}"
                : "SP —";
            // Weight is appended only to the living HP/SP line; the dead line replaces it with the
            // death warning.
            var weightText = hud.WeightPercent is not null ? $"   •   น้ำหนัก {hud.WeightPercent.Value}%" : "";
            var jobText = string.IsNullOrWhiteSpace(hud.JobName)
                ? ""
                : $" ({hud.JobName}{(hud.JobLevel is not null ? $" Job {hud.JobLevel.Value}" : "")})";
            var locationText = !string.IsNullOrWhiteSpace(hud.MapName)
                ? "  |  " + hud.MapName + (!string.IsNullOrWhiteSpace(hud.Channel) ? $" · {hud.Channel}" : "")
                : "";
            // Without a character name, the identity is just the location with its leading "  |  "
            // stripped, so "  |  Map · Ch" becomes "Map · Ch".
            var identityText = string.IsNullOrWhiteSpace(hud.CharacterName)
                ? locationText.TrimStart(' ', '|')
                : $"{hud.CharacterName}{(hud.Level is not null ? $" Lv.{hud.Level.Value}" : "")}{jobText}{locationText}";
            var coinsText = hud.Coins is not null ? $"เหรียญ {hud.Coins.Value:N0}" : "";
            var autoText = hud.AutoOn is not null ? $"AUTO {(hud.AutoOn.Value ? "เปิด" : "ปิด")}" : "";
            var autoStateText = !string.IsNullOrWhiteSpace(hud.AutoStateText) ? $" ({hud.AutoStateText})" : "";
            // Empty parts are dropped so no separator dangles. The AUTO state text can still
            // appear alone when AutoOn is null.
            var economyText = string.Join(
                "   •   ",
                new[] { coinsText, autoText + autoStateText }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Holds at most three lines: identity, HP/SP and economy. Only the HP/SP line is
            // always added.
            var lines = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(identityText))
            {
                lines.Add(identityText);
            }

            lines.Add(hud.IsDead
                ? $"{hpText}   •   {spText}   •   ตัวละครตาย!"
                : $"{hpText}   •   {spText}{weightText}");
            if (!string.IsNullOrWhiteSpace(economyText))
            {
                lines.Add(economyText);
            }
            // Dead styling swaps every HUD brush to the red set and puts a warning in the title in
            // place of the localized title.
            if (hud.IsDead)
            {
                CurtainHeading.Text = "⚠ ตัวละครตาย! กรุณาคืนภาพทันที";
                CurtainHeading.Foreground = DeadHeadingBrush;
                HudBox.Background = DeadHudBgBrush;
                HudBox.BorderBrush = DeadHudBorderBrush;
                CurtainHud.Foreground = DeadHudTextBrush;
                CurtainHud.Text = string.Join('\n', lines);
                Title = $"⚠ ตัวละครตาย! — {_profileId} ({_displayName})";
            }
            else
            {
                // Normal brushes are reassigned on every call because an earlier dead update may
                // have left the red set in place.
                var normalTitle = Services.LocalizationService.Current.Get("window.restTitle", "พักจอ · ประหยัดทรัพยากร");
                CurtainHeading.Text = normalTitle;
                CurtainHeading.Foreground = NormalHeadingBrush;
                HudBox.Background = NormalHudBgBrush;
                HudBox.BorderBrush = NormalHudBorderBrush;
                CurtainHud.Foreground = NormalHudTextBrush;
                CurtainHud.Text = string.Join('\n', lines);
                var charNameSuffix = !string.IsNullOrWhiteSpace(hud.CharacterName) ? $" · {hud.CharacterName}" : "";
                Title = $"{normalTitle} — {_profileId} ({_displayName}{charNameSuffix})";
            }
        }
        else
        {
            // Only the heading is reset here; the HUD box brushes and text keep their last values
            // while the box is collapsed.
            HudBox.Visibility = Visibility.Collapsed;
            CurtainHeading.Text = Services.LocalizationService.Current.Get("window.restTitle", "พักจอ · ประหยัดทรัพยากร");
            CurtainHeading.Foreground = NormalHeadingBrush;
            Title = $"{CurtainHeading.Text} — {_profileId} ({_displayName})";
        }
    }

    public void CloseSilently()
    {
        // The flag is set before Close so OnClosed does not request a wake. Any exception thrown
        // by Close is swallowed.
        _suppressWakeOnClose = true;
        try
        {
            Close();
        }
        catch
        {
            // ignore
        }
    }

    private void WakeBtn_Click(object sender, RoutedEventArgs e)
    {
        // Setting the flag before the callback means that if the callback closes this window,
        // OnClosed does not call it a second time.
        _suppressWakeOnClose = true;
        _onWakeRequested();
    }

    private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking the overlay follows the same path as the wake button.
        _suppressWakeOnClose = true;
        _onWakeRequested();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Any close that did not set the flag, such as the user closing the window directly, is
        // treated as a wake request.
        base.OnClosed(e);
        if (!_suppressWakeOnClose)
        {
            _onWakeRequested();
        }
    }
}
