/*
 * Persists the mini dashboard's always-on-top flag and optional window position as JSON. Load and
 * Save both pass settings through Validated, so a half-set or out-of-range position is never
 * written or returned. File and access errors go to the optional callback instead of escaping.
 * MiniWindowPlacement.Clamp is a separate pure helper that fits a position into work-area bounds.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

public sealed record MiniDashboardSettings(bool AlwaysOnTop = false, int? Left = null, int? Top = null)
{
    /// <summary>
    /// A position is kept only when both coordinates are present and each is within ±1,000,000. The
    /// long cast keeps Math.Abs from overflowing on int.MinValue. Left = 500 with Top = null clears
    /// both, and AlwaysOnTop is always kept.
    /// </summary>
    public MiniDashboardSettings Validated()
    {
        if (Left is int x && Top is int y && Math.Abs((long)x) <= 1_000_000 && Math.Abs((long)y) <= 1_000_000)
            return this;
        return this with { Left = null, Top = null };
    }
}

public sealed class MiniDashboardSettingsStore
{
    private readonly string path;
    private readonly Action<Exception>? reportFailure;

    public MiniDashboardSettingsStore(string path, Action<Exception>? reportFailure = null)
    {
        this.path = path;
        this.reportFailure = reportFailure;
    }

    public MiniDashboardSettings Load()
    {
        try
        {
            if (!File.Exists(path))
                return new MiniDashboardSettings();
            // A missing file or a JSON literal null yields defaults. Exception types other than
            // the three caught still propagate.
            var loaded = JsonSerializer.Deserialize<MiniDashboardSettings>(File.ReadAllText(path));
            return (loaded ?? new MiniDashboardSettings()).Validated();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            reportFailure?.Invoke(ex);
            return new MiniDashboardSettings();
        }
    }

    public bool Save(MiniDashboardSettings settings)
    {
        // The unique sibling temp file replaces the target only after the whole text is written.
        // The finally block deletes it if writing or moving failed; after a successful move it no
        // longer exists.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(temp, JsonSerializer.Serialize(settings.Validated()));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reportFailure?.Invoke(ex);
            return false;
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { reportFailure?.Invoke(ex); }
        }
    }
}

public static class MiniWindowPlacement
{
    /// <summary>
    /// The upper bound never drops below the lower one, so a window wider than the work area is
    /// pinned to workLeft instead of making Math.Clamp throw. With work area 0–1920, left 1900 and
    /// width 400 gives 1520; width 2000 gives 0.
    /// </summary>
    public static (int Left, int Top) Clamp(int left, int top, int width, int height,
        int workLeft, int workTop, int workRight, int workBottom)
        => (
            Math.Clamp(left, workLeft, Math.Max(workLeft, workRight - width)),
            Math.Clamp(top, workTop, Math.Max(workTop, workBottom - height))
        );
}
