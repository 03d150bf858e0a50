using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Desktop.Infrastructure;
using QuavaNor.DraroDex.Desktop.ViewModels;
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Tests.DesktopViews;

/// <summary>
/// The offline check of --mount-report-smoke and the preview: the fixture gateway through the
/// session and MountDiagnosticsViewModel as the smoke joins them, without the window.
/// </summary>
public sealed class MountReportSmokeTests
{
    /// <summary>
    /// Like the smoke's clock, request pacing runs a hundred times faster; the session's
    /// four-minute deadline keeps its length, so a loaded machine cannot cut the report short.
    /// </summary>
    private static readonly FastTimers Clock = new(100, TimeSpan.FromMinutes(1));

    [Theory]
    [InlineData(null, "Complete", "Report ready")]
    [InlineData(3, "Partial", "Partial report")]
    public async Task FixtureGatewayProducesTheReport(int? failAt, string state, string summary)
    {
        var gateway = new MountReportGuiSmoke.FixtureGateway { FailAt = failAt };
        using var model = new MountDiagnosticsViewModel(
            new MountDiagnosticSession(gateway, Clock), new InlineDispatcher(), new NoSave());
        Assert.Equal(50, model.Rows.Count(row => !row.IsGroup));

        model.GenerateCommand.Execute(null);
        await model.GenerateCommand.ExecutionTask.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(state, model.Report.State);
        Assert.Equal(summary, model.Summary);
        Assert.NotNull(model.Report.Finished);
        Assert.Contains("10micron GM2000HPS", model.MountIdentity);
        // Fields after the failed one are not collected, so the construction row stays unexpanded.
        Assert.Equal(failAt is null, model.Rows.Any(row => row.Parameter == "Geometry" && row.Value == "Equatorial"));
        Assert.True(model.SaveCommand.CanExecute(null));
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Post(Action action) => action();
    }

    private sealed class NoSave : IMountReportSaveService
    {
        public Task SaveAsync(MountDiagnosticReport report) => Task.CompletedTask;
    }
}
