/*
 * Numbers the update steps from package validation to application boot, then the terminal states
 * Completed, Failed, Cancelled and Recovery.
 */
namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public enum FirmwareUpdateState
{
    ValidatePackage = 0,
    AcquirePort = 1,
    EnterRomBootloader = 2,
    IdentifyMcu = 3,
    EraseInternalFlash = 4,
    Program = 5,
    ReadBack = 6,
    Verify = 7,
    BootApplication = 8,
    Completed = 9,
    Failed = 10,
    Cancelled = 11,
    Recovery = 12,
}
