/*
 * Works out window positions in WPF device-independent pixels and moves WPF windows onto them.
 * CalculateGrid splits a work area into a grid of equal, whole-number cells separated by gaps. It
 * also flags cells that fall below a minimum playable size. CalculatePrimaryGrid feeds it the
 * primary work area and a grid shape chosen from a profile count. PlaceWindow restores a window
 * and fits it to one grid slot. ApplyWindowPreset either leaves the window as it is, hands off to
 * PlaceWindow, or applies a fixed size stepped down and right from the work area corner.
 */
using System;
using System.Collections.Generic;
using System.Windows;
namespace IxveRo.Manager.Services;
// DIP-based rectangle so callers can reason about WPF Left/Top/Width/Height directly.
public readonly record struct LayoutRect(double Left, double Top, double Width, double Height);
/// <summary>
/// Slots are in row-major order. WarningMessage is set only when IsTooSmall is true.
/// </summary>
public sealed record GridLayoutResult(
    IReadOnlyList<LayoutRect> Slots,
    double CellWidth,
    double CellHeight,
    bool IsTooSmall,
    string? WarningMessage);
public static class WindowLayoutService
{
    public const int DefaultColumns = 3;
    public const int DefaultRows = 2;
    public const double DefaultGap = 6.0;
    public const double MinPlayableWidth = 300.0;
    public const double MinPlayableHeight = 220.0;
    // Pure layout calc: work area must already be resolved to DIPs upstream.
    public static GridLayoutResult CalculateGrid(
        LayoutRect workArea,
        int columns = DefaultColumns,
        int rows = DefaultRows,
        double gap = DefaultGap,
        double minCellWidth = MinPlayableWidth,
        double minCellHeight = MinPlayableHeight)
    {
        if (columns <= 0)
            throw new ArgumentOutOfRangeException(nameof(columns));
        if (rows <= 0)
            throw new ArgumentOutOfRangeException(nameof(rows));
        if (gap < 0)
            throw new ArgumentOutOfRangeException(nameof(gap));
        if (workArea.Width <= 0)
            throw new ArgumentOutOfRangeException(nameof(workArea), "Work area width must be positive.");
        if (workArea.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(workArea), "Work area height must be positive.");
        // Each cell gets an even share of what remains after columns-1 gaps. For a 1920×1040 area
        // in a 3×2 grid with gap 6, width is (1920-12)/3 = 636 and height is (1040-6)/2 = 517.
        var rawCellWidth = (workArea.Width - (gap * (columns - 1))) / columns;
        var rawCellHeight = (workArea.Height - (gap * (rows - 1))) / rows;
        // Max(1, …) keeps cells at least 1 DIP when the gaps use up the whole area. Flooring to
        // whole DIPs can leave a few unused DIPs past the last column or row.
        var cellWidth = Math.Floor(Math.Max(1, rawCellWidth));
        var cellHeight = Math.Floor(Math.Max(1, rawCellHeight));
        // The grid is too small if either side of a cell is below its minimum. With the defaults
        // of 300×220, a 636×517 cell passes.
        var isTooSmall = cellWidth < minCellWidth || cellHeight < minCellHeight;
        string? warning = isTooSmall
            ? $"Primary work area ({workArea.Width:F0}x{workArea.Height:F0} DIPs) yields {cellWidth:F0}x{cellHeight:F0} DIP cells, " +
              $"below minimum {minCellWidth:F0}x{minCellHeight:F0} DIPs; windows may overlap at this DPI/resolution."
            : null;
        // A slot's index is row*columns+col. In the example, slot 4 of a 3×2 grid starts at
        // left+(636+6) = left+642 and top+(517+6) = top+523.
        var slots = new List<LayoutRect>(columns * rows);
        for (var row = 0; row < rows; row++)
        {
            for (var col = 0; col < columns; col++)
            {
                var left = workArea.Left + ((cellWidth + gap) * col);
                var top = workArea.Top + ((cellHeight + gap) * row);
                // Slot Width/Height use the floored cell size so they stay aligned with assigned windows.
                slots.Add(new LayoutRect(left, top, cellWidth, cellHeight));
            }
        }
        return new GridLayoutResult(slots, cellWidth, cellHeight, isTooSmall, warning);
    }
    /// <summary>
    /// Counts of 6 or fewer, including zero or negative, give 3×2. Counts of 7–8 give 4×2, 9 gives
    /// 3×3, and anything larger gives 4×3, which has 12 slots.
    /// </summary>
    public static (int Columns, int Rows) GetGridDimensionsForCount(int totalProfiles)
    {
        if (totalProfiles <= 6) return (3, 2);
        if (totalProfiles <= 8) return (4, 2);
        if (totalProfiles <= 9) return (3, 3);
        return (4, 3);
    }
    public static GridLayoutResult CalculatePrimaryGrid(int totalProfiles = 6)
    {
        // SystemParameters.WorkArea is already in WPF DIPs,
        // so no manual scaling is required here.
        var wa = SystemParameters.WorkArea;
        var dims = GetGridDimensionsForCount(totalProfiles);
        var rect = new LayoutRect(wa.Left, wa.Top, wa.Width, wa.Height);
        return CalculateGrid(rect, dims.Columns, dims.Rows, DefaultGap, MinPlayableWidth, MinPlayableHeight);
    }
    public static GridLayoutResult PlaceWindow(Window window, int zeroBasedSlot, int totalProfiles = 6)
    {
        var result = CalculatePrimaryGrid(totalProfiles);
        // The allowed slot range follows the grid chosen from totalProfiles, for example 0–5 for
        // 3×2 and 0–11 for 4×3.
        if (zeroBasedSlot < 0 || zeroBasedSlot >= result.Slots.Count)
            throw new ArgumentOutOfRangeException(nameof(zeroBasedSlot), $"Slot must be between 0 and {result.Slots.Count - 1}.");
        var slot = result.Slots[zeroBasedSlot];
        // Restore first — Windows ignores positioning while a window is maximized/minimized.
        if (window.WindowState != WindowState.Normal)
            window.WindowState = WindowState.Normal;
        window.Left = slot.Left;
        window.Top = slot.Top;
        window.Width = slot.Width;
        window.Height = slot.Height;
        return result;
    }
    // "tile-3x2" / "keep" delegate to PlaceWindow / no-op; fixed presets are cascaded from the work area.
    public static GridLayoutResult ApplyWindowPreset(Window window, int zeroBasedSlot, string preset, int totalProfiles = 6)
    {
        // The grid is computed before branching, so every preset path returns it, even paths that
        // do not use it to place the window.
        var result = CalculatePrimaryGrid(totalProfiles);
        var p = IxveRo.Manager.Configuration.AppSettings.NormalizeWindowSizePreset(preset);
        if (p == "keep") return result;
        if (p == "tile-3x2") return PlaceWindow(window, zeroBasedSlot, totalProfiles);
        // Fixed presets: cascade each window so they don't blindly overlap.
        var (presetWidth, presetHeight) = p switch
        {
            "960x540" => (960.0, 540.0),
            "1280x720" => (1280.0, 720.0),
            "1600x900" => (1600.0, 900.0),
            _ => (1280.0, 720.0)
        };
        var wa = SystemParameters.WorkArea;
        // The preset size is capped at the work area size, so a 1600-wide preset on a 1366-wide
        // area becomes 1366.
        var w = Math.Min(presetWidth, wa.Width);
        var h = Math.Min(presetHeight, wa.Height);
        var cascadeSpacing = 32.0;
        // Slots are clamped to 0–5, so the cascade has at most six steps of 32 DIPs. Slot 3 starts
        // 96 DIPs right of and below the work area corner.
        var idx = Math.Clamp(zeroBasedSlot, 0, 5);
        // The inner Max keeps the window from starting left of the work area when it fills the
        // width. The Min keeps its right edge inside. With a 0–1920 area and w=1600 the limit is
        // 320, so slot 5's offset of 160 stays at 160.
        var left = Math.Min(wa.Left + (idx * cascadeSpacing), Math.Max(wa.Left, wa.Right - w));
        var top = Math.Min(wa.Top + (idx * cascadeSpacing), Math.Max(wa.Top, wa.Bottom - h));
        // The window is restored before it is moved, for the same reason as in PlaceWindow.
        if (window.WindowState != WindowState.Normal)
            window.WindowState = WindowState.Normal;
        window.Left = left;
        window.Top = top;
        window.Width = w;
        window.Height = h;
        return result;
    }
}
