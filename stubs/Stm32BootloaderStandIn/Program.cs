// Stand-in start of the firmware updater (QuavaNor.DraroDex.FirmwareUpdater) for this machine: the
// same worker, with the STM32 ROM bootloader stand-in in place of the serial port. Point
// QUAVANOR_DRARODEX_UPDATER_PATH at this program's .dll so FirmwareUpdaterProcessClient launches it.
// STM32_STANDIN_MCU_ID (hex, e.g. 0413) sets the identifier the stand-in chip answers with.
using System.Globalization;
using QuavaNor.DraroDex.FirmwareUpdater;
using QuavaNor.DraroDex.Stubs.Stm32BootloaderStandIn;

using CancellationTokenSource cancellation = new();
Console.CancelKeyPress += (_, eventArgs) =>
{
    eventArgs.Cancel = true;
    cancellation.Cancel();
};
var mcuId = Environment.GetEnvironmentVariable("STM32_STANDIN_MCU_ID");
var chip = new Stm32BootloaderStandIn(
    string.IsNullOrWhiteSpace(mcuId) ? Stm32BootloaderStandIn.Stm32F405McuId : int.Parse(mcuId, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
return await FirmwareUpdaterWorker.RunAsync(
    args,
    Console.In,
    Console.Out,
    cancellation.Token,
    new Stm32BootloaderStandInPortFactory(chip));
