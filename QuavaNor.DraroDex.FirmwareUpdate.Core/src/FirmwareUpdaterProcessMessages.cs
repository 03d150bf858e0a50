/*
 * Carries the request handed to the updater process and the events it emits, each with a Kind plus
 * optional state, byte progress, outcome, message and verified package.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

public sealed record FirmwareUpdaterProcessRequest(
    string PortName,
    FirmwarePackageSource PackageSource,
    FirmwarePackageApproval ApprovedPackage);

public sealed record FirmwareUpdaterProcessEvent(
    string Kind,
    FirmwareUpdateState? State = null,
    long CompletedBytes = 0,
    long TotalBytes = 0,
    FirmwareUpdateOutcome? Outcome = null,
    string? Message = null,
    FirmwarePackageApproval? VerifiedPackage = null);
