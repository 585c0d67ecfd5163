using System.Windows;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Diagnosis;

namespace DataRecoveryPro.App.ViewModels;

/// <summary>
/// One rectangle in the surface map.
/// </summary>
/// <remarks>
/// <b>Declares no geometry, on purpose.</b> The template turns these rectangles into
/// pixels, so they grow and shrink with the window.
/// </remarks>
public sealed record SurfaceCellView(SurfaceCellState State, string Tip);

/// <summary>One speed bar, or the red mark where a stretch could not be read.</summary>
/// <remarks>
/// <b>No pixel width.</b> Only the bar's height is given here; its width is left to the
/// layout it sits in.
/// </remarks>
public sealed record SpeedBarView(double BarHeight, bool Unreadable, string PlaceText, string Tip);

/// <summary>The surface-map panel (Req 15): the layout and the chart.</summary>
/// <remarks>
/// Bars are tall or flat in proportion to the drive's own fastest read (Req 16), within
/// one fixed chart height.
/// </remarks>
public static class SurfaceViews
{
    /// <summary>The block's body height, shared by the map and the chart.</summary>
    public const double ChartHeight = 96;

    /// <summary>
    /// Start and End are fractions of the drive; 0.25 and 0.5 show as "25 % – 50 %". The state text
    /// is translated before formatting.
    /// </summary>
    public static IEnumerable<SurfaceCellView> Cells(SurfaceMap map) =>
        map.Cells.Select(c => new SurfaceCellView(
            c.State,
            Loc.F("{0:0.#} % – {1:0.#} % of the drive: {2}",
                c.Start * 100.0, c.End * 100.0, Loc.T(StateText(c)))));

    public static IEnumerable<SpeedBarView> Bars(IReadOnlyList<SpeedPoint> points)
    {
        // Unread points count as 0 here, so the scale comes from readable points only; if none
        // were read, fastest is 0.
        var fastest = points.Max(p => p.MegabytesPerSecond ?? 0);
        var last = points.Count - 1;

        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            // Position is a fraction; 0.374 shows as "37 %".
            var place = $"{p.Position * 100:0} %";

            // A label under every bar is noise; first, last and middle are the ones read.
            var mark = i == 0 || i == last || (points.Count >= 8 && i == last / 2);

            // Height is relative to the fastest read: 50 MB/s against 200 MB/s gives 24 of 96.
            // Readable bars get at least 2 so they stay visible, and all are 0 when fastest is 0.
            // An unreadable point draws at full height with the Unreadable flag set.
            yield return p.MegabytesPerSecond is { } speed
                ? new(fastest <= 0 ? 0 : Math.Max(2, speed / fastest * ChartHeight), false,
                       mark ? place : "",
                       Loc.F("{0:N1} MB/s at {1} of the drive", speed, place))
                : new(ChartHeight, true, mark ? place : "",
                       Loc.F("Could not be read at {0} of the drive", place));
        }
    }

    /// <summary>The slowest and fastest read, for the chart's legend.</summary>
    public static string RangeText(IReadOnlyList<SpeedPoint> points)
    {
        // Unreadable points are left out, so the range covers real reads only and is empty when
        // none exist.
        var reads = points.Where(p => p.MegabytesPerSecond.HasValue).Select(p => p.MegabytesPerSecond!.Value).ToList();
        return reads.Count == 0
            ? ""
            : Loc.F("{0:N1} – {1:N1} MB/s", reads.Min(), reads.Max());
    }

    private static string StateText(SurfaceCell c) => c.State switch
    {
        SurfaceCellState.Good => "Good",
        SurfaceCellState.Slow => "Slow Reads",
        SurfaceCellState.Failed => "Failed",
        SurfaceCellState.WrongData => "Wrong Data Read Back",
        _ => "Not Tested",
    };
}
