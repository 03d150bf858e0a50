/*
 * Runs FirmwareUpdaterProcessClient against the updater started as a separate dotnet process. Each
 * test passes a package and approval from FirmwareTestKit, then checks the returned result and the
 * progress states it saw. Cases cover a completed flash, a job refused because the approval no
 * longer matches, and cancellation requested from a progress callback.
 */
using QuavaNor.DraroDex.FirmwareUpdate.Core;

namespace QuavaNor.DraroDex.Tests.FirmwareUpdate;

/// <summary>
/// The desktop's process client launching the updater worker as a real process: the stand-in start
/// of the worker (stubs/Stm32BootloaderStandIn) flashing the ROM bootloader stand-in.
/// </summary>
[Collection(FirmwareTestKit.EnvironmentCollection)]
public sealed class FirmwareUpdaterProcessClientTests
{
    private readonly FirmwareTestKit _kit = FirmwareTestKit.Shared;

    /// <summary>How the desktop launches an updater .dll (FirmwareUpdaterLaunchProvider).</summary>
    internal static FirmwareUpdaterLaunch StandInLaunch => new(
        Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
        [Path.Combine(AppContext.BaseDirectory, "Stm32BootloaderStandIn.dll")]);

    [Fact]
    public async Task Client_runs_the_updater_process_to_completion_with_the_verified_package()
    {
        var source = _kit.CreatePackage();
        var approval = await _kit.ApproveAsync(source);
        var states = new List<FirmwareUpdateState>();

        var result = await new FirmwareUpdaterProcessClient().RunAsync(
            StandInLaunch, new FirmwareUpdaterProcessRequest("COM7", source, approval), new SyncProgress(value => states.Add(value.State)));

        Assert.True(result.IsSuccess, result.Message);
        Assert.Equal(approval, result.VerifiedPackage);
        Assert.True(result.PortReleaseSafe);
        Assert.Contains(FirmwareUpdateState.EraseInternalFlash, states);
        // Completed must be the last state reported, so no progress arrives after completion.
        Assert.Equal(FirmwareUpdateState.Completed, states[^1]);
    }

    [Fact]
    public async Task Client_reports_a_refused_job_as_failed_with_the_workers_message()
    {
        var source = _kit.CreatePackage();
        // Replaces the approved image hash with one that differs from the package, so the worker
        // refuses the job and its message is carried into the result.
        var approval = await _kit.ApproveAsync(source) with { ImageSha256 = new string('0', 64) };

        var result = await new FirmwareUpdaterProcessClient().RunAsync(
            StandInLaunch, new FirmwareUpdaterProcessRequest("COM7", source, approval));

        Assert.Equal((FirmwareUpdateOutcome.Failed, FirmwareUpdateState.Failed), (result.Outcome, result.FinalState));
        Assert.Contains("no longer matches the package approved", result.Message);
    }

    [Fact]
    public async Task Client_cancel_before_erase_ends_cancelled()
    {
        var source = _kit.CreatePackage();
        var approval = await _kit.ApproveAsync(source);
        using var cancellation = new CancellationTokenSource();

        var result = await new FirmwareUpdaterProcessClient().RunAsync(
            StandInLaunch,
            new FirmwareUpdaterProcessRequest("COM7", source, approval),
            new SyncProgress(_ => cancellation.Cancel()),
            cancellation.Token);

        Assert.Equal((FirmwareUpdateOutcome.Cancelled, FirmwareUpdateState.Cancelled), (result.Outcome, result.FinalState));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to a captured context, this calls the action directly,
    /// so reports are recorded in order before RunAsync returns.
    /// </summary>
    internal sealed class SyncProgress(Action<FirmwareUpdateProgress> report) : IProgress<FirmwareUpdateProgress>
    {
        public void Report(FirmwareUpdateProgress value) => report(value);
    }
}
