/*
 * Puts an icon in the Windows notification area with a right-click menu, where each menu item
 * calls an action the caller passes in, and draws its own round badge image for the icon. The
 * constructor reads labels from LocalizationService.Current, with fallback text for most items.
 * The dashboard item and the tooltip get the dashboard URL filled in. Double-clicking the icon
 * runs the same callback as the bold dashboard item. Dispose hides and releases the icon, menu and
 * badge, and a flag makes later calls do nothing.
 */
using IxveRo.Manager.Services;
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace IxveRo.Manager.Services;
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    /// <summary>
    /// Managed copy of the drawn badge, kept in a field so Dispose can release it once the tray
    /// icon no longer shows it.
    /// </summary>
    private readonly System.Drawing.Icon _customIcon;
    private bool _disposed;
    /// <summary>
    /// Frees the native icon handle that Bitmap.GetHicon creates, because Icon.FromHandle does not
    /// take ownership of that handle.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(System.IntPtr hIcon);
    public TrayIconService(
        string dashboardUrl,
        Action onOpenDashboard,
        Action onOpenQuickSwitcher,
        Action onOpenAll,
        Action onTile,
        Action onRestAll,
        Action onWakeAll,
        Action onReconnect,
        Action onCloseAll,
        Action onExit)
    {
        var loc = LocalizationService.Current;
        _customIcon = CreateBadgeIcon();
        _menu = new ContextMenuStrip();
        var openDashboard = new ToolStripMenuItem(loc.Format("tray.openDashboard", ("url", dashboardUrl)));
        // The bold font marks the dashboard item as the default action, which matches the
        // double-click handler below.
        openDashboard.Font = new System.Drawing.Font(openDashboard.Font, System.Drawing.FontStyle.Bold);
        openDashboard.Click += (_, _) => onOpenDashboard();
        var openQuick = new ToolStripMenuItem(loc.Get("tray.openQuickSwitcher", "เปิดหน้าต่างสลับจอเร็ว"));
        openQuick.Click += (_, _) => onOpenQuickSwitcher();
        var openAll = new ToolStripMenuItem(loc.Get("tray.openAll", "เปิดทุกจอ (6 จอ)"));
        openAll.Click += (_, _) => onOpenAll();
        var tile = new ToolStripMenuItem(loc.Get("tray.tile3x2", "จัดเรียงจอ 3×2"));
        tile.Click += (_, _) => onTile();
        var restAll = new ToolStripMenuItem(loc.Get("tray.restAll", "พักทุกจอ (ประหยัดทรัพยากร)"));
        restAll.Click += (_, _) => onRestAll();
        var wakeAll = new ToolStripMenuItem(loc.Get("tray.wakeAll", "คืนภาพทุกจอ"));
        wakeAll.Click += (_, _) => onWakeAll();
        var reconnect = new ToolStripMenuItem(loc.Get("tray.reconnectChrome", "เชื่อมต่อจอ Chrome ที่เปิดอยู่"));
        reconnect.Click += (_, _) => onReconnect();
        var closeAll = new ToolStripMenuItem(loc.Get("tray.closeAll", "ปิดทุกจอ"));
        closeAll.Click += (_, _) => onCloseAll();
        var exit = new ToolStripMenuItem(loc.Get("tray.exit", "ปิดตัวควบคุม (ออกจากโปรแกรม)"));
        exit.Click += (_, _) => onExit();
        _menu.Items.Add(openDashboard);
        _menu.Items.Add(openQuick);
        // The separators split the menu into three groups: the dashboard and quick switcher, the
        // bulk actions on all windows, and exit.
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(openAll);
        _menu.Items.Add(tile);
        _menu.Items.Add(restAll);
        _menu.Items.Add(wakeAll);
        _menu.Items.Add(reconnect);
        _menu.Items.Add(closeAll);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(exit);
        // Use our own bitmap badge so the tray icon is distinct in the Windows notification area.
        _notifyIcon = new NotifyIcon
        {
            Icon = _customIcon,
            Text = TruncateTooltip(loc.Format("tray.tooltip", ("url", dashboardUrl))),
            ContextMenuStrip = _menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => onOpenDashboard();
    }
    /// <summary>
    /// Tooltips of up to 63 characters pass through unchanged. Longer ones keep only their first 63
    /// characters, so 80 characters become characters 0 to 62.
    /// </summary>
    private static string TruncateTooltip(string text)
        => text.Length <= 63 ? text : text[..63];
    private static System.Drawing.Icon CreateBadgeIcon()
    {
        // Draws a 32×32 image: a filled circle at (2,2) sized 28 with a 2.5-pixel ring, plus two
        // centered letters. The text box starts one pixel down, at y=1 with height 31.
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(14, 23, 38));
            using var ring = new System.Drawing.Pen(System.Drawing.Color.FromArgb(34, 211, 238), 2.5f);
            using var fg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(34, 211, 238));
            using var font = new System.Drawing.Font("Segoe UI", 11.5f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            g.FillEllipse(bg, 2, 2, 28, 28);
            g.DrawEllipse(ring, 2, 2, 28, 28);
            var fmt = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            g.DrawString("NC", font, fg, new System.Drawing.RectangleF(0, 1, 32, 31), fmt);
        }
        // The cloned Icon stays usable after DestroyIcon frees the handle from GetHicon, and the
        // finally block frees that handle whether or not the clone succeeds.
        var handle = bitmap.GetHicon();
        try
        {
            return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The icon is hidden first, so it leaves the notification area before the NotifyIcon is
        // released.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _customIcon.Dispose();
    }
}
