/*
 * Each test starts a DesktopHarness. ConnectedAsync also initializes MainViewModel and waits for
 * the Ethernet connection before a page is used. The schedule test writes through
 * PowerScheduleViewModel and checks the device's revision. The export test enables the HTTP API
 * and polls it for a telemetry document. The chart test uses 200 ms buckets and waits until points
 * appear.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using OxyPlot.Series;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.ViewModels;

namespace QuavaNor.DraroDex.Tests.DesktopViews;

/// <summary>The Schedule, Charts and data export pages over the connected stand-in.</summary>
public sealed class PageJobTests
{
    /// <summary>
    /// Started as App starts it (right after MainViewModel, without waiting for the connection), the
    /// Schedule page reads the schedule once the device is connected, then saves a new one.
    /// </summary>
    [Fact]
    public async Task PowerScheduleIsReadAndSaved()
    {
        await using var desktop = await DesktopHarness.StartAsync();
        // The view model is created before MainViewModel starts connecting, so its first read has
        // to wait for the connection.
        var schedule = new PowerScheduleViewModel(desktop.Connection, desktop.Connection, NullLogger<PowerScheduleViewModel>.Instance);
        await desktop.Main.InitializeAsync();
        await schedule.InitializeAsync();

        var revision = desktop.Device.State.PowerScheduleRevision;
        // The schedule is loaded once the page shows the device's current revision and no
        // operation is busy.
        await TestSupport.WaitUntilAsync(() => schedule.Revision == revision && !schedule.IsBusy, "the schedule read");

        schedule.IsEnabled = true;
        schedule.OnUtcTime = "21:30";
        // "5:00" is accepted and comes back as "05:00", as the assertion after the save shows.
        schedule.OffUtcTime = "5:00";
        await DesktopHarness.RunAsync(schedule.SaveCommand);

        Assert.StartsWith("Power schedule saved", schedule.StatusText);
        Assert.Equal(revision + 1, desktop.Device.State.PowerScheduleRevision);
        Assert.Equal(("21:30", "05:00", revision + 1), (schedule.OnUtcTime, schedule.OffUtcTime, schedule.Revision));

        // 25 is not a valid hour, so the save is refused with the format message.
        schedule.OnUtcTime = "25:00";
        await DesktopHarness.RunAsync(schedule.SaveCommand);
        Assert.StartsWith("Enter times as HH:mm UTC", schedule.StatusText);
    }

    [Fact]
    public async Task DataExportEnablesTheHttpApi()
    {
        await using var desktop = await ConnectedAsync();
        var export = desktop.Config.DataExport;
        Assert.True(desktop.Export.Snapshot.Initialized);

        export.ApiEnabled = true;
        // A free loopback port is chosen so the API does not clash with another listener.
        export.ApiPort = TestSupport.FreeLoopbackPort().ToString(System.Globalization.CultureInfo.InvariantCulture);
        await DesktopHarness.RunAsync(export.ApplyCommand);
        Assert.StartsWith("Listening on", export.ApiStatus);

        using var http = new HttpClient();
        string? body = null;
        // The predicate polls synchronously until the API answers 200 OK, and keeps the body for
        // the content check below.
        await TestSupport.WaitUntilAsync(() =>
        {
            using var response = http.GetAsync(export.ApiUrl).GetAwaiter().GetResult();
            if (response.StatusCode != HttpStatusCode.OK) return false;
            body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return true;
        }, "a telemetry document");
        Assert.Contains("\"weather\"", body);
    }

    [Fact]
    public async Task ChartsReceiveWeatherPoints()
    {
        await using var desktop = await ConnectedAsync();
        await using var session = new WeatherChartSession(desktop.Connection, TimeProvider.System,
            new WeatherChartAccumulatorOptions { BucketDuration = TimeSpan.FromMilliseconds(200) });
        using var charts = new ChartsViewModel(session, desktop.Connection);

        // Only the first LineSeries is checked; any point in it means the chart has received
        // weather data.
        await TestSupport.WaitUntilAsync(() => charts.PlotModel.Series.OfType<LineSeries>().First().Points.Count > 0, "chart points");

        Assert.EndsWith("°C", charts.TemperatureText);
        Assert.Contains("samples", charts.SessionText);
    }

    private static async Task<DesktopHarness> ConnectedAsync()
    {
        var desktop = await DesktopHarness.StartAsync();
        await desktop.Main.InitializeAsync();
        await TestSupport.WaitUntilAsync(() => desktop.Connection.Status.State == EthernetConnectionState.Connected, "connected");
        return desktop;
    }
}
