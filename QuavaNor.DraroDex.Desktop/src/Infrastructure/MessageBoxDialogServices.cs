/*
 * Shows modal message boxes that gate mount power pulses and firmware updates, and turns the
 * operator's answer into a bool for the application layer. Every box makes the refusing button its
 * default, so pressing Enter without choosing declines.
 */
using QuavaNor.DraroDex.Application;
using System.Windows;

namespace QuavaNor.DraroDex.Desktop.Infrastructure;

/// <summary>Asks the operator before a mount power pulse is sent or re-sent.</summary>
public sealed class MessageBoxPowerToggleDialogService : IPowerToggleDialogService
{
    /// <summary>
    /// Returns true only for Yes. No is the default button, so no pulse is sent unless the operator
    /// picks Yes.
    /// </summary>
    public bool ConfirmNewOperation(bool desiredOn)
        => MessageBox.Show(
            desiredOn
                ? "Send a power pulse to switch the mount ON?"
                : "Send a power pulse to switch the mount OFF?",
            "QuavaNor DRARODEX",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// The retry re-sends the same operation, so the text names its id.
    /// </summary>
    public bool ConfirmRetry(uint operationId)
        => MessageBox.Show(
            $"The result of power operation {operationId} is unknown. The mount may already have " +
            "changed state. Send the same operation again?",
            "QuavaNor DRARODEX",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
}

/// <summary>Asks the operator to confirm the firmware update they selected.</summary>
public sealed class MessageBoxFirmwareUpdateDialogService : IFirmwareUpdateDialogService
{
    public bool ConfirmStart(FirmwareUpdateConfirmation confirmation)
    {
        // With a device baseline, the text names its product and serial. With a null Device, it
        // warns that the port is in recovery mode and the identity is unverified.
        var device = confirmation.Device is { } baseline
            ? $"Device: {baseline.Product} · serial {baseline.SerialNumber}"
            : "Device: recovery mode (identity not verified)";
        // Only OK starts the update. Cancel is the default button, and closing the box also yields
        // Cancel, so both return false.
        return MessageBox.Show(
            $"Update firmware {confirmation.CurrentVersion} to {confirmation.ApprovedPackage.FirmwareVersion} " +
            $"on {confirmation.PortName}?\n\n{device}\n\n" +
            "Do not disconnect power or USB while the update is running.",
            "Firmware update",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel) == MessageBoxResult.OK;
    }
}
