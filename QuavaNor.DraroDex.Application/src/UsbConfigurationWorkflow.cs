/*
 * Manages one USB SERVICE connection to a device at a time: it connects, reads device identity and
 * configuration into snapshots, writes network settings, and tears the connection down. Every
 * public operation runs under a single async gate, so connect, refresh, save and disconnect never
 * overlap. A connection is committed only after the port lease, capability check and first
 * configuration read all succeed. Snapshots are tagged with a connection generation, so a caller
 * holding an old snapshot cannot disconnect a newer connection. Session-loss events are turned
 * into queued cleanup tasks that take the same gate, and disposal waits for all of them to finish.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.DeviceSdk;
using QuavaNor.DraroDex.Transport;
using QuavaNor.DraroDex.Domain;
using System.Runtime.CompilerServices;

namespace QuavaNor.DraroDex.Application;

public sealed class UsbConfigurationWorkflow : IUsbConfigurationWorkflow, IAsyncDisposable
{
    /// <summary>
    /// Delay between configuration read-backs while waiting for a write to reach a terminal state
    /// inside the 15-second window of SaveNetworkAsync.
    /// </summary>
    private static readonly TimeSpan OperationPollingInterval = TimeSpan.FromSeconds(1);

    private readonly IConfigurationDeviceSessionFactory _sessionFactory;
    private readonly IAsyncDelay _delay;
    /// <summary>
    /// Serializes every public operation and lost-session cleanup. DisconnectCoreAsync and the
    /// field updates assume this gate is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps each registered snapshot to the generation of the connection that produced it. Weak
    /// keys let discarded snapshots drop out of the table without explicit removal.
    /// </summary>
    private readonly ConditionalWeakTable<UsbConfigurationSnapshot, SessionOwnership> _snapshotOwners = new();
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<UsbConfigurationWorkflow> _logger;
    private readonly IUsbPortAccessArbiter _portAccessArbiter;
    /// <summary>
    /// Written only under _gate. The properties below read it with Volatile.Read so they can be
    /// called from other threads without taking the gate.
    /// </summary>
    private IConfigurationDeviceSession? _session;
    private string? _connectedPortName;
    private IUsbPortAccessLease? _portLease;
    private UsbConfigurationSnapshot? _snapshot;
    /// <summary>
    /// _nextSessionGeneration only ever increases, starting from 1 on the first connect.
    /// _sessionGeneration holds the current connection's value and is reset to 0 on disconnect, so
    /// it never matches a registered snapshot while disconnected.
    /// </summary>
    private long _nextSessionGeneration;
    private long _sessionGeneration;
    /// <summary>
    /// Remembers the last unfinished write so an identical save can be resent with the same
    /// operation id and base revision. DisconnectCoreAsync leaves it in place, so it survives a
    /// reconnect to the same device.
    /// </summary>
    private PendingWrite? _pendingWrite;
    /// <summary>
    /// Guards _disposed and the _sessionLossCleanup chain, which are touched from session-loss
    /// event handlers outside _gate.
    /// </summary>
    private readonly object _cleanupGate = new();
    private Task _sessionLossCleanup = Task.CompletedTask;
    private bool _disposed;

    public UsbConfigurationWorkflow(
        IConfigurationDeviceSessionFactory sessionFactory,
        IAsyncDelay delay,
        TimeProvider? timeProvider = null,
        ILogger<UsbConfigurationWorkflow>? logger = null,
        IUsbPortAccessArbiter? portAccessArbiter = null)
    {
        _sessionFactory = sessionFactory;
        _delay = delay;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<UsbConfigurationWorkflow>.Instance;
        // When no arbiter is supplied, a private one is created, so port reservations are
        // coordinated only with code that shares this instance.
        _portAccessArbiter = portAccessArbiter ?? new UsbPortAccessArbiter();
    }

    public bool IsConnected => Volatile.Read(in _session)?.IsConnected == true;
    public event EventHandler? SessionLost;
    public string? ConnectedPortName => Volatile.Read(in _connectedPortName);

    public async Task<UsbConfigurationSnapshot> ConnectAsync(string portName, CancellationToken cancellationToken = default)
    {
        // Any previous connection is torn down before the new port is reserved, so this workflow
        // never holds two leases.
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await DisconnectCoreAsync().ConfigureAwait(false);
            // Fails without touching the device when another owner holds the port, and names that
            // owner in the message.
            if (!_portAccessArbiter.TryAcquire(portName, UsbPortAccessOwner.Service, out var lease, out var currentOwner))
                throw new InvalidOperationException($"Serial port {portName} is reserved by {currentOwner}.");
            IConfigurationDeviceSession? candidate = null;
            try
            {
                candidate = _sessionFactory.CreateUsb(portName);
                // Subscribed before connecting so a loss raised during setup is seen.
                // CleanupLostSessionAsync ignores it unless the candidate has already become the
                // current session.
                candidate.SessionLost += OnSessionLost;
                _logger.LogInformation("Connecting USB SERVICE. Port={Port}", portName);
                await candidate.ConnectAsync(cancellationToken).ConfigureAwait(false);
                var device = await candidate.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
                // All four capability strings must be present, compared ordinally. A device
                // missing any of them is rejected before its configuration is used.
                if (!device.Capabilities.Contains("USB_SERVICE_STATIC_NETWORK_CONFIG_V1", StringComparer.Ordinal) ||
                    !device.Capabilities.Contains("USB_SERVICE_COM_SESSION_V1", StringComparer.Ordinal) ||
                    !device.Capabilities.Contains("USB_SERVICE_CONCURRENT_V1", StringComparer.Ordinal) ||
                    !device.Capabilities.Contains("PATCH_CONFIG", StringComparer.Ordinal))
                    throw new NotSupportedException("Firmware does not expose the concurrent COM-based SERVICE policy.");
                var configuration = await candidate.GetConfigAsync(cancellationToken).ConfigureAwait(false);
                // A configuration read that completed while the link dropped is not trusted.
                if (!candidate.IsConnected)
                    throw new SessionLostException(
                        "USB SERVICE connection was lost while reading settings. Reconnect and try again.");
                var identity = Identity(device);
                // A pending retry recorded for a different ProductId|serial identity is discarded,
                // so an exact retry is never replayed against another device.
                if (_pendingWrite is not null && _pendingWrite.DeviceIdentity != identity) _pendingWrite = null;
                // The connection state is committed only after every check has passed. checked()
                // makes generation overflow throw instead of wrapping to a value an old snapshot
                // might hold.
                var generation = checked(++_nextSessionGeneration);
                _sessionGeneration = generation;
                _session = candidate;
                _connectedPortName = portName;
                _logger.LogInformation(
                    "USB SERVICE connected. Port={Port} Product={Product} Firmware={Firmware}",
                    portName, device.ProductId, device.FirmwareVersion);
                _portLease = lease;
                var connectionSnapshot = new UsbConfigurationSnapshot(device, configuration);
                // Registers the snapshot under this connection's generation so
                // DisconnectIfCurrentAsync can recognize it later.
                _snapshotOwners.Add(connectionSnapshot, new SessionOwnership(generation));
                return _snapshot = connectionSnapshot;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "USB SERVICE connection failed. Port={Port}", portName);
                // The candidate is unsubscribed and disposed on any failure. The lease is released
                // in the finally block even if disposal throws, so the port is not left reserved.
                try
                {
                    if (candidate is not null)
                    {
                        candidate.SessionLost -= OnSessionLost;
                        await candidate.DisposeAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    lease.Dispose();
                }
                // Port-open failures are wrapped in a port-specific exception. Every other
                // exception is rethrown unchanged.
                if (exception is UsbPortOpenException)
                    throw new UsbServicePortUnavailableException(portName, exception);
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<UsbConfigurationSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reads identity and then configuration, and registers the new snapshot under the
            // current generation. Unlike the other refresh methods, it does not re-check
            // IsConnected after the reads.
            var session = RequireSession();
            var device = await session.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var configuration = await session.GetConfigAsync(cancellationToken).ConfigureAwait(false);
            var refreshSnapshot = new UsbConfigurationSnapshot(device, configuration);
            _snapshotOwners.Add(refreshSnapshot, new SessionOwnership(_sessionGeneration));
            return _snapshot = refreshSnapshot;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Refreshes device identity only; the cached configuration is kept.</summary>
    public async Task<UsbConfigurationSnapshot> RefreshIdentityAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = RequireSession();
            var device = await session.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            // Needs an earlier snapshot to supply the configuration; without one it reports the
            // session as lost rather than reading settings.
            var configuration = _snapshot?.Configuration
                ?? throw new SessionLostException("The USB SERVICE configuration snapshot is unavailable.");
            if (!session.IsConnected)
                throw new SessionLostException(
                    "USB SERVICE connection was lost while reading device identity.");
            var refreshSnapshot = new UsbConfigurationSnapshot(device, configuration);
            _snapshotOwners.Add(refreshSnapshot, new SessionOwnership(_sessionGeneration));
            return _snapshot = refreshSnapshot;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Loads the provisioned configuration while keeping the cached device identity.
    /// </summary>
    public async Task<UsbConfigurationSnapshot> RefreshConfigurationAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = RequireSession();
            // Keeps the cached identity and throws if there is none, so a configuration is never
            // paired with an unknown device.
            var device = _snapshot?.Device
                ?? throw new SessionLostException("The USB SERVICE identity snapshot is unavailable.");
            var configuration = await session.GetConfigAsync(cancellationToken).ConfigureAwait(false);
            if (!session.IsConnected)
                throw new SessionLostException("USB SERVICE connection was lost while reading settings.");
            var refreshSnapshot = new UsbConfigurationSnapshot(device, configuration);
            _snapshotOwners.Add(refreshSnapshot, new SessionOwnership(_sessionGeneration));
            return _snapshot = refreshSnapshot;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Performs the last read-only identity check before firmware enters BOOTLOADER mode and then
    /// closes the service connection. Consuming the session prevents an approved update against a
    /// different device from reusing this station.
    /// </summary>
    public async Task<UsbConfigurationSnapshot> CaptureAndDisconnectForFirmwareUpdateAsync(
        string expectedPortName,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedPortName);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = RequireSession();
            // The port comparison ignores case. On a mismatch, the finally block still
            // disconnects, so this call always consumes the session whether it succeeds or fails.
            if (!string.Equals(_connectedPortName, expectedPortName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"USB SERVICE is connected on {_connectedPortName ?? "an unknown port"}; " +
                    $"the approved firmware target is {expectedPortName}.");
            var device = await session.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var configuration = await session.GetConfigAsync(cancellationToken).ConfigureAwait(false);
            if (!session.IsConnected)
                throw new SessionLostException(
                    "USB SERVICE was lost during the final firmware-update preflight.");
            var preflightSnapshot = new UsbConfigurationSnapshot(device, configuration);
            _snapshotOwners.Add(preflightSnapshot, new SessionOwnership(_sessionGeneration));
            _snapshot = preflightSnapshot;
            return preflightSnapshot;
        }
        finally
        {
            // Disconnects on every path, including failures. The gate is released even if the
            // disconnect itself throws.
            try { await DisconnectCoreAsync().ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
    }

    public async Task<ConfigurationWriteResult> SaveNetworkAsync(
        NetworkConfiguration network,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is taken, so invalid input fails at once without waiting
        // on other operations.
        Validate(network);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = RequireSession();
            // Uses the cached configuration when present and reads from the device only when no
            // snapshot exists.
            var current = _snapshot?.Configuration ?? await session.GetConfigAsync(cancellationToken).ConfigureAwait(false);
            var revision = current.Revision ?? throw new InvalidOperationException("Device did not report a configuration revision.");
            var identity = Identity(_snapshot!.Device);
            // A retry is an identical save to the same device while a write is still pending. It
            // reuses that write's operation id and base revision so the device can recognize the
            // repeat instead of applying a second change.
            var retry = _pendingWrite?.DeviceIdentity == identity && _pendingWrite.Network == network;
            // A new id follows the pending write's id, or else the device's last reported id. For
            // example, a last id of 41 gives 42, and uint.MaxValue wraps to 1.
            var operationId = retry ? _pendingWrite!.OperationId : NextOperationId(_pendingWrite?.OperationId ?? current.LastWrite?.OperationId);
            var baseRevision = retry ? _pendingWrite!.BaseRevision : revision;
            // Recorded before sending, so a transport failure or timeout below leaves an exact
            // retry available.
            _pendingWrite = new PendingWrite(identity, operationId, baseRevision, network);
            _logger.LogInformation("Configuration write requested. OperationId={OperationId} BaseRevision={BaseRevision}", operationId, baseRevision);
            ConfigurationWriteResult initial;
            try { initial = await session.PatchNetworkAsync(operationId, baseRevision, network, cancellationToken).ConfigureAwait(false); }
            catch (DeviceRejectedException rejected)
            {
                // A device rejection ends the write, so the pending retry is cleared and the
                // cached configuration is re-read.
                _pendingWrite = null;
                await RefreshAfterRejectionAsync(session, cancellationToken).ConfigureAwait(false);
                _logger.LogWarning(
                    "Configuration write rejected. OperationId={OperationId} Error={Error}",
                    operationId, rejected.Code);
                return new ConfigurationWriteResult(
                    operationId, OperationState.Rejected, null, rejected.Code ?? "UNKNOWN_ERROR");
            }
            catch (TransportException exception)
            {
                _logger.LogWarning(exception, "Configuration write acceptance is unknown; exact retry remains available. OperationId={OperationId}", operationId);
                return new ConfigurationWriteResult(operationId, OperationState.ResultUnknown, null, exception.Message);
            }
            // Any other initial state ends the write immediately, and the device's result is
            // returned as-is. The three listed states go on to polling.
            if (initial.State is not (OperationState.Accepted or OperationState.Active or OperationState.Succeeded)) { _pendingWrite = null; return initial; }
            var start = _timeProvider.GetTimestamp();
            // Polls until the device reports a terminal status for this operation id, for at most
            // 15 seconds by _timeProvider. Each read replaces the cached configuration and keeps
            // the identity.
            while (_timeProvider.GetElapsedTime(start) < TimeSpan.FromSeconds(15))
            {
                try
                {
                    var refreshed = await session.GetConfigAsync(cancellationToken).ConfigureAwait(false);
                    _snapshot = new UsbConfigurationSnapshot(_snapshot.Device, refreshed);
                    // A reported success is accepted only if the read-back configuration actually
                    // matches the request. Otherwise the result becomes Failed with
                    // READBACK_MISMATCH.
                    if (refreshed.LastWrite is { } write && write.OperationId == operationId && write.Status.KnownValue == "SUCCEEDED")
                    {
                        _pendingWrite = null;
                        if (!TerminalReadBackMatches(refreshed, write, baseRevision, network))
                        {
                            _logger.LogError(
                                "Configuration write terminal read-back mismatch. OperationId={OperationId} BaseRevision={BaseRevision} AppliedRevision={AppliedRevision} ReportedRevision={ReportedRevision}",
                                operationId,
                                baseRevision,
                                write.AppliedRevision,
                                refreshed.Revision);
                            return new ConfigurationWriteResult(
                                operationId,
                                OperationState.Failed,
                                write.AppliedRevision,
                                "READBACK_MISMATCH");
                        }
                        _logger.LogInformation(
                            "Configuration write terminal read-back. OperationId={OperationId} State=Succeeded AppliedRevision={AppliedRevision}",
                            operationId, write.AppliedRevision);
                        return new ConfigurationWriteResult(operationId, OperationState.Succeeded, write.AppliedRevision, null);
                    }
                    // FAILED and RESULT_UNKNOWN are terminal too. Both clear the pending write and
                    // are mapped onto the matching OperationState.
                    if (refreshed.LastWrite is { } terminal && terminal.OperationId == operationId && terminal.Status.KnownValue is "FAILED" or "RESULT_UNKNOWN")
                    {
                        _pendingWrite = null;
                        _logger.LogWarning(
                            "Configuration write terminal read-back. OperationId={OperationId} State={State} Error={Error}",
                            operationId, terminal.Status.KnownValue, terminal.Error);
                        return new ConfigurationWriteResult(operationId, terminal.Status.KnownValue == "FAILED" ? OperationState.Failed : OperationState.ResultUnknown, terminal.AppliedRevision, terminal.Error);
                    }
                }
                catch (TransportException exception)
                {
                    _logger.LogWarning(exception, "Configuration write read-back was interrupted; exact retry remains available. OperationId={OperationId}", operationId);
                    return new ConfigurationWriteResult(
                        operationId, OperationState.ResultUnknown, null, exception.Message);
                }
                await _delay.DelayAsync(OperationPollingInterval, cancellationToken).ConfigureAwait(false);
            }
            // On timeout the write stays pending, so a later identical save is sent as an exact
            // retry.
            _logger.LogWarning(
                "Configuration write terminal read-back timed out. OperationId={OperationId}",
                operationId);
            return new ConfigurationWriteResult(operationId, OperationState.ResultUnknown, null, "Terminal status timeout.");
        }
        finally { _gate.Release(); }
    }

    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await DisconnectCoreAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Disconnects only if the supplied snapshot is still the active connection. A delayed page
    /// disposal must never tear down a newer connection that was created by another operator action.
    /// </summary>
    public async Task DisconnectIfCurrentAsync(UsbConfigurationSnapshot connectionSnapshot)
    {
        ArgumentNullException.ThrowIfNull(connectionSnapshot);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Disconnects only when the snapshot was registered under the live generation.
            // Snapshots from an earlier connection, or unregistered ones, are ignored.
            if (_snapshotOwners.TryGetValue(connectionSnapshot, out var ownership) &&
                ownership.Generation == _sessionGeneration && _session is not null)
                await DisconnectCoreAsync().ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // The _disposed flag is set under the same lock OnSessionLost uses, so no new cleanup can
        // be chained after the captured task.
        Task cleanup;
        lock (_cleanupGate)
        {
            if (_disposed) return;
            _disposed = true;
            cleanup = _sessionLossCleanup;
        }
        // Cleanup tasks wait on _gate, so they must finish before the gate is disposed.
        await DisconnectAsync().ConfigureAwait(false);
        await cleanup.ConfigureAwait(false);
        _gate.Dispose();
    }

    /// <summary>
    /// Throws both when no session exists and when the current session reports that it is not
    /// connected.
    /// </summary>
    private IConfigurationDeviceSession RequireSession() => _session is { IsConnected: true } session ? session : throw new SessionLostException("USB SERVICE is not connected. Reconnect before saving settings.");

    private void OnSessionLost(object? sender, EventArgs args)
    {
        // The cleanup runs on the thread pool because it must wait asynchronously for _gate.
        // Chaining with WhenAll lets DisposeAsync await every cleanup started so far.
        if (sender is not IConfigurationDeviceSession lostSession) return;
        lock (_cleanupGate)
        {
            if (_disposed) return;
            var previous = _sessionLossCleanup;
            _sessionLossCleanup = Task.WhenAll(previous, Task.Run(
                () => CleanupLostSessionAsync(lostSession)));
        }
    }

    private async Task CleanupLostSessionAsync(IConfigurationDeviceSession lostSession)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A loss reported by a session that is no longer current, or not yet committed, is
            // ignored. The return also skips the SessionLost event.
            if (!ReferenceEquals(_session, lostSession)) return;
            try { await DisconnectCoreAsync().ConfigureAwait(false); }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "USB SERVICE cleanup after session loss failed.");
            }
            _logger.LogWarning(
                "USB SERVICE connection lost; reconnect is required before configuration writes.");
        }
        finally { _gate.Release(); }
        // Raised after the gate is released, so handlers can call back into this workflow without
        // deadlocking.
        SessionLost?.Invoke(this, EventArgs.Empty);
    }

    private async Task DisconnectCoreAsync()
    {
        // Fields are cleared before the session is disposed, so the workflow reads as disconnected
        // even if disposal throws. The lease is still released in the finally block. The method is
        // a no-op when nothing is connected.
        var session = _session;
        var lease = _portLease;
        _session = null; _connectedPortName = null; _sessionGeneration = 0; _portLease = null; _snapshot = null;
        try
        {
            if (session is not null)
            {
                session.SessionLost -= OnSessionLost;
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally { lease?.Dispose(); }
    }
    private static uint NextOperationId(uint? previous) => previous is null or uint.MaxValue ? 1u : previous.Value + 1u;
    /// <summary>
    /// Revisions wrap the same way as operation ids: uint.MaxValue is followed by 1, never 0.
    /// </summary>
    private static uint NextRevision(uint previous) => previous == uint.MaxValue ? 1u : previous + 1u;
    /// <summary>
    /// A device without a serial number gets "UNKNOWN", so two such devices with the same ProductId
    /// share one identity.
    /// </summary>
    private static string Identity(DeviceInfo device) => device.ProductId + "|" + (device.SerialNumber ?? "UNKNOWN");

    private async Task RefreshAfterRejectionAsync(IConfigurationDeviceSession session, CancellationToken cancellationToken)
    {
        // Only transport errors are logged and swallowed. The rejected result is still returned,
        // and other exceptions propagate.
        try
        {
            var refreshed = await session.GetConfigAsync(cancellationToken).ConfigureAwait(false);
            _snapshot = new UsbConfigurationSnapshot(_snapshot!.Device, refreshed);
        }
        catch (TransportException exception)
        {
            _logger.LogWarning(exception, "Could not refresh configuration after a rejected write.");
        }
    }

    private static bool TerminalReadBackMatches(
        ConfigurationState config,
        ConfigurationWriteState last,
        uint baseRevision,
        NetworkConfiguration requested)
    {
        return config.NetworkConfigured != false &&
               last.BaseRevision == baseRevision &&
               last.AppliedRevision == NextRevision(baseRevision) &&
               config.Revision == last.AppliedRevision &&
               AddressEquals(config.StaticIp, requested.StaticIp) &&
               AddressEquals(config.StaticSubnet, requested.StaticSubnet) &&
               OptionalAddressEquals(config.StaticGateway, requested.StaticGateway) &&
               OptionalAddressEquals(config.StaticDns, requested.StaticDns) &&
               config.AppServerPort == requested.AppServerPort &&
               AddressEquals(config.MountIp, requested.MountIp) &&
               config.MountPort == requested.MountPort;
    }

    private static bool OptionalAddressEquals(string? actual, string? requested)
    {
        if (string.IsNullOrWhiteSpace(actual) || actual == "0.0.0.0")
            return string.IsNullOrWhiteSpace(requested) || requested == "0.0.0.0";
        return AddressEquals(actual, requested);
    }

    private static bool AddressEquals(string? left, string? right)
    {
        // Returns false when either side fails to parse, so two missing addresses never compare
        // equal here.
        return TryParseIpv4(left, out var leftAddress) &&
               TryParseIpv4(right, out var rightAddress) &&
               leftAddress == rightAddress;
    }

    private static void Validate(NetworkConfiguration value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Checks run in a fixed order: ports, static IP, mount IP, subnet, gateway, DNS. The first
        // failure throws.
        if (value.AppServerPort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(NetworkConfiguration.AppServerPort));
        if (value.MountPort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(NetworkConfiguration.MountPort));
        if (!TryParseIpv4(value.StaticIp, out var address) || !IsUnicast(address))
            throw new ArgumentException("Static IPv4 address is invalid.", nameof(value));
        if (!TryParseIpv4(value.MountIp, out var mountAddress) || !IsUnicast(mountAddress))
            throw new ArgumentException("Mount IPv4 address is invalid.", nameof(value));
        if (!TryParseIpv4(value.StaticSubnet, out var subnetAddress) ||
            !IsContiguousSubnet(subnetAddress))
            throw new ArgumentException("Static subnet mask is invalid.", nameof(value));
        if (!string.IsNullOrWhiteSpace(value.StaticGateway))
        {
            if (!TryParseIpv4(value.StaticGateway, out var gateway) ||
                (gateway != 0 &&
                 (!IsUnicast(gateway) || (gateway & subnetAddress) != (address & subnetAddress))))
                throw new ArgumentException("The gateway address is invalid.", nameof(value));
        }
        // DNS is checked for syntax only, not for unicast range or subnet.
        ValidateOptionalIpv4(value.StaticDns, "DNS");
    }

    private static void ValidateOptionalIpv4(string? value, string field)
    {
        if (!string.IsNullOrWhiteSpace(value) && !TryParseIpv4(value, out _))
            throw new ArgumentException($"The {field} address is invalid.");
    }

    private static bool TryParseIpv4(string? value, out uint address)
    {
        address = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Split('.');
        if (parts.Length != 4) return false;
        foreach (var part in parts)
        {
            // Each part must be non-empty ASCII digits that fit a byte, which rejects signs,
            // spaces and values over 255. Leading zeros are accepted, so "010" reads as 10.
            if (part.Length == 0 || !part.All(char.IsAsciiDigit) ||
                !byte.TryParse(part, out var octet))
                return false;
            address = (address << 8) | octet;
        }
        return true;
    }

    private static bool IsUnicast(uint address)
    {
        var firstOctet = address >> 24;
        // Accepts a first octet of 1 to 223 except 127. This excludes 0.x, loopback, and 224 and
        // above.
        return firstOctet is > 0 and < 224 && firstOctet != 127;
    }

    private static bool IsContiguousSubnet(uint subnet)
    {
        // Zero needs an explicit rejection because ~0 + 1 overflows to 0, and the test below would
        // otherwise accept it.
        if (subnet == 0)
            return false;
        var trailingBitSet = ~subnet & unchecked(~subnet + 1u);
        return trailingBitSet == 0;
    }

    private sealed record PendingWrite(string DeviceIdentity, uint OperationId, uint BaseRevision, NetworkConfiguration Network);
    private sealed record SessionOwnership(long Generation);
}
