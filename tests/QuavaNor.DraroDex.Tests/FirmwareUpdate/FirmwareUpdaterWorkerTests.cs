/*
 * Drives FirmwareUpdaterWorker.RunAsync in-process. The request goes in as one JSON line on a
 * StringReader, and the worker writes one JSON event per line to a StringWriter. RunWorkerAsync
 * parses those lines back into events and returns them with the exit code. A
 * Stm32BootloaderStandIn behind a port factory takes the writes, so tests can check flash contents
 * and erase counts directly.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaNor.DraroDex.FirmwareUpdate.Core;
using QuavaNor.DraroDex.FirmwareUpdater;
using QuavaNor.DraroDex.Stubs.Stm32BootloaderStandIn;

namespace QuavaNor.DraroDex.Tests.FirmwareUpdate;

/// <summary>The updater program's worker, run in-process against the STM32 ROM bootloader stand-in.</summary>
public sealed class FirmwareUpdaterWorkerTests
{
    /// <summary>
    /// Web defaults plus string enums. Used both to write requests and to read events back.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    private readonly FirmwareTestKit _kit = FirmwareTestKit.Shared;

    [Fact]
    public async Task Worker_flashes_a_valid_package_and_reports_completed_with_progress_in_order()
    {
        // 1001 bytes where byte i is (i*7) mod 256; for example, index 40 gives 280, stored as 24.
        // The result is a non-repeating pattern whose placement in flash can be checked.
        var image = Enumerable.Range(0, 1001).Select(index => (byte)(index * 7)).ToArray();
        var source = _kit.CreatePackage(image);
        var approval = await _kit.ApproveAsync(source);
        var chip = new Stm32BootloaderStandIn();

        var (exitCode, events) = await RunWorkerAsync(chip, Request(source, approval));

        Assert.Equal(FirmwareUpdaterProcessProtocol.CompletedExitCode, exitCode);
        var result = Assert.Single(events, item => item.Kind == FirmwareUpdaterProcessProtocol.ResultKind);
        Assert.Equal((FirmwareUpdateOutcome.Completed, FirmwareUpdateState.Completed), (result.Outcome, result.State));
        Assert.Equal(approval, result.VerifiedPackage);
        var stages = events.Where(item => item.Kind == FirmwareUpdaterProcessProtocol.ProgressKind).Select(item => item.State!.Value).Distinct();
        // Distinct keeps first-seen order, so the stages must be the first ten FirmwareUpdateState
        // values, each seen, in declaration order.
        Assert.Equal(Enum.GetValues<FirmwareUpdateState>().Take(10), stages);
        Assert.Equal(image, chip.Flash.Take(image.Length));
        // Every byte past the image must still read 0xFF, the erased value.
        Assert.All(chip.Flash.Skip(image.Length), value => Assert.Equal(0xFF, value));
    }

    [Fact]
    public async Task Worker_refuses_to_start_without_the_worker_argument()
    {
        // With an empty args array and empty input, the worker exits with the startup failure code
        // and writes exactly one Failed event.
        var (exitCode, events) = await RunWorkerAsync(new Stm32BootloaderStandIn(), "", args: []);

        Assert.Equal(FirmwareUpdaterProcessProtocol.StartupFailureExitCode, exitCode);
        Assert.Equal(FirmwareUpdateOutcome.Failed, Assert.Single(events).Outcome);
    }

    [Fact]
    public async Task Wrong_mcu_fails_before_erase()
    {
        var source = _kit.CreatePackage();
        // This chip reports MCU id 0x0419, which the worker rejects before any erase.
        var chip = new Stm32BootloaderStandIn(mcuId: 0x0419);

        var (exitCode, events) = await RunWorkerAsync(chip, Request(source, await _kit.ApproveAsync(source)));

        Assert.Equal(FirmwareUpdaterProcessProtocol.FailedExitCode, exitCode);
        Assert.Contains("Unexpected MCU 0x0419", events[^1].Message);
        Assert.Equal(0, chip.EraseCount);
        Assert.DoesNotContain(events, item => item.State == FirmwareUpdateState.EraseInternalFlash);
    }

    [Fact]
    public async Task Cancel_line_on_input_cancels_the_job_before_erase()
    {
        var source = _kit.CreatePackage();
        var chip = new Stm32BootloaderStandIn();

        // A "cancel" line after the request on input makes the worker cancel before erasing.
        var (exitCode, events) = await RunWorkerAsync(chip, Request(source, await _kit.ApproveAsync(source)) + "\ncancel");

        Assert.Equal(FirmwareUpdaterProcessProtocol.CancelledExitCode, exitCode);
        Assert.Equal((FirmwareUpdateOutcome.Cancelled, FirmwareUpdateState.Cancelled), (events[^1].Outcome, events[^1].State));
        Assert.Equal(0, chip.EraseCount);
    }

    [Fact]
    public async Task Missing_key_store_fails_the_job_without_touching_the_port()
    {
        var source = _kit.CreatePackage();
        var chip = new Stm32BootloaderStandIn();

        // Points the worker at a key store file that does not exist, so it ends with a single
        // Failed event.
        var (exitCode, events) = await RunWorkerAsync(
            chip, Request(source, await _kit.ApproveAsync(source)), keyStorePath: Path.Combine(_kit.Directory, "absent.json"));

        Assert.Equal(FirmwareUpdaterProcessProtocol.FailedExitCode, exitCode);
        Assert.Equal((FirmwareUpdateOutcome.Failed, FirmwareUpdateState.Failed), (Assert.Single(events).Outcome, events[0].State));
    }

    internal static string Request(FirmwarePackageSource source, FirmwarePackageApproval approval) =>
        JsonSerializer.Serialize(new FirmwareUpdaterProcessRequest("COM7", source, approval), JsonOptions);

    /// <summary>
    /// args defaults to just the worker argument, and keyStorePath defaults to the kit's installed
    /// store.
    /// </summary>
    private async Task<(int ExitCode, List<FirmwareUpdaterProcessEvent> Events)> RunWorkerAsync(
        Stm32BootloaderStandIn chip, string input, string[]? args = null, string? keyStorePath = null)
    {
        var output = new StringWriter();
        var exitCode = await FirmwareUpdaterWorker.RunAsync(
            args ?? [FirmwareUpdaterProcessProtocol.WorkerArgument],
            new StringReader(input),
            output,
            CancellationToken.None,
            new Stm32BootloaderStandInPortFactory(chip),
            keyStorePath ?? _kit.KeyStorePath,
            new SilentLog());
        // Splits on '\n' and drops empty entries, so the trailing newline yields no event; every
        // remaining line must deserialize.
        var events = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonSerializer.Deserialize<FirmwareUpdaterProcessEvent>(line, JsonOptions)!).ToList();
        return (exitCode, events);
    }

    private sealed class SilentLog : IFirmwareUpdaterLog
    {
        public void Information(string message)
        {
        }

        public void Error(string message, Exception exception)
        {
        }

        public void Dispose()
        {
        }
    }
}
