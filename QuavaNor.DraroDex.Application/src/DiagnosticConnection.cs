/*
 * Bundles an optional session key, a status text and a device snapshot.
 */
using QuavaNor.DraroDex.Domain;

namespace QuavaNor.DraroDex.Application;

public sealed record DiagnosticConnection(DeviceSessionKey? Key, string Status, DeviceSnapshot Device);
