/*
 * Plain settable properties with starting values: theme "Sistema", 150 export DPI, inches off,
 * bounds unlocked, dimensions unlimited, all three panel sections expanded, and both send-to
 * values null.
 */
using System.Text.Json;

namespace PrintAlign_WinUI;

/// <summary>
/// Holds user preferences kept across launches.
/// </summary>
public sealed class AppPreferences
{
    public string? SendToTarget { get; set; }
    public string? SendToVersion { get; set; }
    public string Theme { get; set; } = "Sistema";
    public int ExportDpi { get; set; } = 150;
    public bool Inches { get; set; }
    public bool LockBounds { get; set; } = false;
    public bool LimitDimensions { get; set; } = false;
    public bool PaperSectionExpanded { get; set; } = true;
    public bool ItemSectionExpanded { get; set; } = true;
    public bool ToolsSectionExpanded { get; set; } = true;
}
