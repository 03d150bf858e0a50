// Stand-in start of the firmware updater (QuavaNor.DraroDex.FirmwareUpdater) for this machine: the
// same worker, with the STM32 ROM bootloader stand-in in place of the serial port. Point
// QUAVANOR_DRARODEX_UPDATER_PATH at this program's .dll so FirmwareUpdaterProcessClient launches it.
// A leading "--mcu-id HEX" (e.g. 0419) sets the identifier the stand-in chip answers (default 0413).
using System.Globalization;
using QuavaNor.DraroDex.FirmwareUpdater;
using QuavaNor.DraroDex.Stubs.Stm32BootloaderStandIn;

using CancellationTokenSource cancellation = new();
Console.CancelKeyPress += (_, eventArgs) =>
{
    eventArgs.Cancel = true;
    cancellation.Cancel();
};
var mcuId = Stm32BootloaderStandIn.Stm32F405McuId;
if (args.Length > 2 && args[0] == "--mcu-id")
{
    mcuId = int.Parse(args[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    args = args[2..];
}

return await FirmwareUpdaterWorker.RunAsync(
    args,
    Console.In,
    Console.Out,
    cancellation.Token,
    new Stm32BootloaderStandInPortFactory(new Stm32BootloaderStandIn(mcuId)));
