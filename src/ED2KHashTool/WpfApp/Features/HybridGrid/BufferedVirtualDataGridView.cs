/*
 * A read-only WinForms grid with whole-row multi-selection and double buffering, coloured from the
 * current theme palette. The constructor sets the fixed behaviour and then applies the palette
 * once. ApplyThemeResources can be called again to re-read the palette. Each colour whose key the
 * palette lacks keeps the value it already had.
 */
using System.Windows.Forms;
using ED2KHashTool.WpfApp.Services;

namespace ED2KHashTool.WpfApp.Features.HybridGrid;

/// <summary>
/// 两个表格宿主共用的 DataGridView：双缓冲、整行多选、只读，颜色取自当前主题色板。
/// </summary>
public sealed class BufferedVirtualDataGridView : DataGridView
{
    public BufferedVirtualDataGridView()
    {
        // Painting through an off-screen buffer keeps large redraws from flickering.
        DoubleBuffered = true;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        MultiSelect = true;
        ReadOnly = true;
        RowHeadersVisible = false;
        // Hides the blank row the grid would otherwise show at the bottom for new entries.
        AllowUserToAddRows = false;
        // Without this the header colours below are ignored in favour of the system style.
        EnableHeadersVisualStyles = false;
        // Applied in the constructor so a new grid carries the palette colours before it is first
        // painted.
        ApplyThemeResources();
    }

    /// <summary>
    /// 从当前色板读取表格颜色；色板中缺少的键保留原颜色。
    /// </summary>
    public void ApplyThemeResources()
    {
        BackgroundColor = GetPaletteColor("GridBackgroundBrush", BackgroundColor);
        GridColor = GetPaletteColor("GridLineBrush", GridColor);
        DefaultCellStyle.BackColor = GetPaletteColor("GridRowBackgroundBrush", DefaultCellStyle.BackColor);
        DefaultCellStyle.ForeColor = GetPaletteColor("GridForegroundBrush", DefaultCellStyle.ForeColor);
        DefaultCellStyle.SelectionBackColor = GetPaletteColor("GridSelectionBackgroundBrush", DefaultCellStyle.SelectionBackColor);
        DefaultCellStyle.SelectionForeColor = GetPaletteColor("GridSelectionForegroundBrush", DefaultCellStyle.SelectionForeColor);
        AlternatingRowsDefaultCellStyle.BackColor = GetPaletteColor("GridAlternatingRowBackgroundBrush", AlternatingRowsDefaultCellStyle.BackColor);
        ColumnHeadersDefaultCellStyle.BackColor = GetPaletteColor("GridHeaderBackgroundBrush", ColumnHeadersDefaultCellStyle.BackColor);
        ColumnHeadersDefaultCellStyle.ForeColor = GetPaletteColor("GridHeaderForegroundBrush", ColumnHeadersDefaultCellStyle.ForeColor);
        // Headers keep their colours when a column is selected.
        ColumnHeadersDefaultCellStyle.SelectionBackColor = ColumnHeadersDefaultCellStyle.BackColor;
        ColumnHeadersDefaultCellStyle.SelectionForeColor = ColumnHeadersDefaultCellStyle.ForeColor;
    }

    private static System.Drawing.Color GetPaletteColor(string resourceKey, System.Drawing.Color fallback)
    {
        // Copies the palette colour channel by channel, alpha included, into a WinForms colour; a
        // missing key returns the fallback, which callers pass as the property's current value.
        return ThemePaletteService.Instance.TryGetPaletteBrushColor(resourceKey, out var color)
            ? System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B)
            : fallback;
    }
}
