/*
 * Runs the worker over the console's input and output, and turns Ctrl+C into cancellation of the
 * job.
 */
namespace QuavaNor.DraroDex.FirmwareUpdater;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using CancellationTokenSource cancellation = new();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Marking the event as handled keeps the process alive, so the worker can stop the job
            // and still write its result and exit code.
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        return await FirmwareUpdaterWorker.RunAsync(
            args,
            Console.In,
            Console.Out,
            cancellation.Token).ConfigureAwait(false);
    }
}
