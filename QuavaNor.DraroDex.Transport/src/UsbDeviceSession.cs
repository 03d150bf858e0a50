/*
 * Runs a request/response session with a device over a serial port. StartAsync opens the
 * connection, starts the reader and writer loops, and identifies the device with GET_DEVICE_INFO
 * before the session becomes Active and the heartbeat begins. A request is admitted by the
 * backpressure guard, registered in _pending under a rented id, and queued to the bounded write
 * channel; the writer loop sends it and Dispatch completes it from the matching response. A loop
 * failure calls EndSession, which cancels the shared _lifetime token so every waiter fails. The
 * next StartAsync tears that session down and builds a fresh lifetime and write queue.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Correlation;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Protocol.Requests;

namespace QuavaNor.DraroDex.Transport;

public sealed partial class UsbDeviceSession : IDeviceTransport
{
    private static readonly TimeSpan TransientStartupReadDelay = TimeSpan.FromMilliseconds(20);
    /// <summary>
    /// Compared with the low 16 bits of an IOException's HResult by IsOperationAborted.
    /// </summary>
    private const int ErrorOperationAborted = 995;

    /// <summary>
    /// Whitelist of USB SERVICE commands that may be sent over this session.
    /// </summary>
    private static readonly HashSet<string> ServiceCommands = new()
    {
        "GET_DEVICE_INFO", "GET_NETWORK", "GET_CONFIG", "PATCH_CONFIG",
    };

    private readonly UsbSessionOptions _options;
    private readonly IUsbSerialConnectionFactory _factory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Kept so that a restart can rebuild the write channel with the same settings.
    /// </summary>
    private readonly BoundedChannelOptions _writeOptions;
    /// <summary>
    /// Not readonly because StartAsync replaces the channel after a session has ended.
    /// </summary>
    private Channel<Outgoing> _writes;
    /// <summary>
    /// Keyed by request id; Dispatch completes an entry when its response arrives, and teardown
    /// fails every remaining entry.
    /// </summary>
    private readonly ConcurrentDictionary<uint, Pending> _pending = new();
    /// <summary>
    /// Each id is rented per request and released in SendAdmittedAsync's finally, so ids can be
    /// reused.
    /// </summary>
    private readonly RequestIdAllocator _ids = new(1);
    /// <summary>
    /// Shared by the loops and every request wait; cancelling it ends the session, and it is
    /// replaced on restart.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Serializes StartAsync so that two callers cannot open the port at the same time.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly RequestBackpressure _backpressure;
    private readonly ILogger<UsbDeviceSession> _logger;
    private IUsbSerialConnection? _connection;
    private Task? _reader, _writer, _heartbeat;
    /// <summary>
    /// The identification response from startup, handed out once to the first parameterless
    /// GET_DEVICE_INFO call.
    /// </summary>
    private WireMessage? _startupIdentity;
    private long _startedTimestamp;
    /// <summary>
    /// 0 or 1, set through Interlocked.Exchange so that DisposeAsync runs only once.
    /// </summary>
    private int _disposed;

    public UsbDeviceSession(
        UsbSessionOptions options,
        IUsbSerialConnectionFactory factory,
        TimeProvider? timeProvider = null,
        ILogger<UsbDeviceSession>? logger = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _timeProvider = timeProvider ?? TimeProvider.System;
        ArgumentException.ThrowIfNullOrWhiteSpace(options.PortName);
        // Every deadline and the heartbeat interval must be positive, because each is passed to
        // CancelAfter or to a delay.
        if (options.StartupDeadline <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options));
        if (options.FrameAssemblyDeadline <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options));
        if (options.RequestDeadline <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options));
        if (options.HeartbeatInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options));
        // The same limit sizes both the write channel and the backpressure guard.
        if (options.MaximumInFlightRequests is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(options));
        // There is one reader, the writer loop, and many writers, the concurrent senders.
        _writeOptions = new BoundedChannelOptions(options.MaximumInFlightRequests)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
        };
        _writes = Channel.CreateBounded<Outgoing>(_writeOptions);
        _backpressure = new RequestBackpressure(options.MaximumInFlightRequests);
        _logger = logger ?? NullLogger<UsbDeviceSession>.Instance;
    }

    public SessionState State { get; private set; } = SessionState.Stopped;

    public TransportBackpressureSnapshot Backpressure => _backpressure.Snapshot();

    public event EventHandler<WireMessage>? TelemetryReceived;
    public event EventHandler<WireMessage>? EventReceived;
    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;
    public event EventHandler? SessionEstablished;
    public event EventHandler? SessionLost;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The lock wait honours the caller's token; if it is cancelled, the lock was never taken
        // and the finally is not reached.
        await _startLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // Repeated calls on an established session return at once without reopening the
                // port.
                if (State == SessionState.Active)
                    return;
                ObjectDisposedException.ThrowIf(_disposed != 0, this);
                // A session that ended (failed start or EndSession) is torn down, releasing its
                // connection, and starts again with a fresh lifetime and write queue.
                if (_lifetime.IsCancellationRequested)
                {
                    await StopConnectionAsync().ConfigureAwait(false);
                    _lifetime = new CancellationTokenSource();
                    _writes = Channel.CreateBounded<Outgoing>(_writeOptions);
                }
                SetState(SessionState.Connecting);
                try
                {
                    // Only open failures of these three types are wrapped; the outer catch still
                    // tears down after any failure.
                    _connection = await _factory.OpenAsync(_options.PortName, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    throw new UsbPortOpenException(_options.PortName, ex);
                }
                _startedTimestamp = _timeProvider.GetTimestamp();
                SetState(SessionState.Identifying);
                // Both loops must run before identification, since the request is sent by the
                // writer loop and answered through the reader loop.
                _reader = ReaderLoopAsync(_connection, _lifetime.Token);
                _writer = WriterLoopAsync(_connection, _lifetime.Token);
                WireMessage identity;
                try
                {
                    // Calls SendCoreAsync directly because SendAsync refuses any state but Active
                    // and would consume _startupIdentity.
                    identity = await SendCoreAsync(
                        "GET_DEVICE_INFO", null, _options.StartupDeadline, cancellationToken).ConfigureAwait(false);
                }
                catch (RequestDeadlineExceededException ex)
                {
                    // Only a missed startup deadline is rewrapped; other failures propagate
                    // unchanged to the outer catch.
                    throw new TransportException("USB SERVICE did not identify before the startup deadline.", ex);
                }
                var product = identity.Root.GetProperty("data").GetProperty("product_id").GetString();
                if (!string.Equals(product, ProtocolConstants.ProductId, StringComparison.Ordinal))
                    throw new TransportException($"Unexpected product_id '{product}'.", null);
                // Published atomically because SendAsync takes it with Interlocked.Exchange
                // without holding the lock.
                Interlocked.Exchange(ref _startupIdentity, identity);
                SetState(SessionState.Active);
                // The heartbeat starts only after identification, so it never competes with the
                // startup request.
                _heartbeat = HeartbeatLoopAsync(_lifetime.Token);
                SessionEstablished?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Any failure leaves the port closed, the loops stopped and the lifetime
                // cancelled, so the next StartAsync starts from scratch.
                await StopConnectionAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _startLock.Release();
        }
    }

    public Task<WireMessage> SendAsync(
        string command, object? parameters = null, TimeSpan? deadline = null,
        CancellationToken cancellationToken = default)
    {
        if (State != SessionState.Active)
            throw new SessionLostException("No identified USB SERVICE session is active.", null);
        if (!ServiceCommands.Contains(command))
            throw new NotSupportedException($"Command {command} is outside the USB SERVICE whitelist.");
        // The first caller gets the cached startup response without a round trip; the exchange to
        // null means later calls query the device.
        if (parameters is null && string.Equals(command, "GET_DEVICE_INFO", StringComparison.Ordinal))
        {
            var startupIdentity = Interlocked.Exchange(ref _startupIdentity, null);
            if (startupIdentity is not null)
                return Task.FromResult(startupIdentity);
        }
        // A null deadline falls back to RequestDeadline from the options.
        return SendCoreAsync(command, parameters, deadline ?? _options.RequestDeadline, cancellationToken);
    }

    private async Task<WireMessage> SendCoreAsync(
        string command, object? parameters, TimeSpan deadline, CancellationToken cancellationToken)
    {
        // Admission is immediate: with no free slot the call fails at once rather than waiting.
        if (!_backpressure.TryEnter(requireIdle: false))
        {
            _backpressure.CapacityRejected();
            _logger.LogWarning(
                "USB request rejected by capacity guard. Command={Command} Limit={Limit}",
                command,
                _options.MaximumInFlightRequests);
            throw new RequestCapacityExceededException(_options.MaximumInFlightRequests);
        }
        try
        {
            return await SendAdmittedAsync(command, parameters, deadline, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs only for admitted requests, so every TryEnter is paired with exactly one Leave.
            _backpressure.Leave();
        }
    }

    private async Task<WireMessage> SendAdmittedAsync(
        string command, object? parameters, TimeSpan deadline, CancellationToken cancellationToken)
    {
        var id = _ids.Rent();
        var response = NewSignal<WireMessage>();
        // Registered before the frame is queued, so even an immediate response finds its entry.
        if (!_pending.TryAdd(id, new Pending(command, response))) throw new InvalidOperationException("Duplicate request identifier.");
        try
        {
            // One token covers caller cancellation, session end and the deadline; the deadline
            // spans both the write and the response wait.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            timeout.CancelAfter(deadline);
            var written = NewSignal();
            var frame = new Outgoing(ProtocolRequestWriter.Write(id, command, parameters), written);
            // Counted before TryWrite and undone if the write fails, keeping the enqueue count
            // balanced.
            _backpressure.WriteEnqueued();
            // TryWrite returns false when the channel is completed or full; either case surfaces
            // as a lost session.
            if (!_writes.Writer.TryWrite(frame))
            {
                _backpressure.WriteDequeued();
                throw new SessionLostException("The USB SERVICE write queue is closed.", null);
            }
            await written.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            _backpressure.Written();
            var result = await response.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            _backpressure.ResponseCompleted();
            // Any result other than exactly "OK" becomes DeviceRejectedException carrying the
            // device's raw error code.
            if (!string.Equals(result.Result, "OK", StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "Device rejected USB request. Command={Command} ErrorCode={ErrorCode}",
                    command,
                    result.RawErrorCode);
                throw new DeviceRejectedException(command, result.RawErrorCode);
            }
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _backpressure.Cancelled();
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            _backpressure.DeadlineExceeded();
            _logger.LogWarning(
                "USB request deadline exceeded. Command={Command} DeadlineMs={DeadlineMs}",
                command,
                deadline.TotalMilliseconds);
            throw new RequestDeadlineExceededException(command);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && _lifetime.IsCancellationRequested)
        {
            throw new SessionLostException("USB SERVICE session ended while waiting for a response.", ex);
        }
        finally { _pending.TryRemove(id, out _); _ids.Release(id); }
    }

    /// <summary>
    /// For example, an HResult of 0x800703E3 masks to 0x03E3, which is 995.
    /// </summary>
    private static bool IsOperationAborted(IOException exception) =>
        (exception.HResult & 0xffff) == ErrorOperationAborted;

    private async Task WriterLoopAsync(IUsbSerialConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends when the channel is completed or the lifetime is cancelled.
            await foreach (var item in _writes.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Balances the WriteEnqueued counted by the sender when the frame was queued.
                _backpressure.WriteDequeued();
                await connection.WriteAsync(item.Bytes, cancellationToken).ConfigureAwait(false);
                // If the write throws, this signal is never set; the sender's wait still ends
                // through the cancelled lifetime.
                item.Written.TrySetResult();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { EndSession(ex); }
    }

    private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Delays through the injected TimeProvider, so tests can advance the heartbeat
                // clock.
                await Task.Delay(_options.HeartbeatInterval, _timeProvider, cancellationToken)
                    .ConfigureAwait(false);
                // A heartbeat is skipped rather than queued while any request is in flight.
                if (!_backpressure.TryEnter(requireIdle: true))
                {
                    _backpressure.HeartbeatSkipped();
                    continue;
                }
                try
                {
                    // Sends GET_CONFIG through SendAdmittedAsync, bypassing the state check, the
                    // whitelist and capacity rejection. A deadline or device rejection falls to
                    // the general catch and ends the session.
                    _backpressure.HeartbeatSent();
                    await SendAdmittedAsync(
                        "GET_CONFIG", null, _options.RequestDeadline, cancellationToken)
                        .ConfigureAwait(false);
                }
                finally
                {
                    _backpressure.Leave();
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { EndSession(ex); }
    }

    private void Dispatch(WireMessage message)
    {
        // A response with an unknown id, such as one arriving after its deadline, is dropped.
        if (message.Kind == WireMessageKind.Response && message.RequestId is { } requestId && _pending.TryGetValue(requestId, out var pending))
        {
            // A response with the right id but another command fails that request instead of
            // completing it.
            if (!string.Equals(pending.Command, message.Command, StringComparison.Ordinal))
                pending.Completion.TrySetException(new TransportException($"Response command mismatch for request {requestId}.", null));
            else
                pending.Completion.TrySetResult(message);
        }
        else if (message.Kind == WireMessageKind.Telemetry) TelemetryReceived?.Invoke(this, message);
        else if (message.Kind == WireMessageKind.Event) EventReceived?.Invoke(this, message);
    }

    private void EndSession(Exception exception)
    {
        _logger.LogWarning(
            exception,
            "USB SERVICE session ended unexpectedly. Port={Port}",
            _options.PortName);
        // Cancelling first makes every waiting request and loop stop before the pending entries
        // are failed.
        _lifetime.Cancel();
        // Captured before the state change so that SessionLost fires only for an established
        // session.
        var wasActive = State == SessionState.Active;
        SetState(SessionState.Stopped);
        // Unlike StopConnectionAsync, this leaves the connection open and the channel uncompleted
        // until the next StartAsync or DisposeAsync.
        foreach (var entry in _pending.Values)
            entry.Completion.TrySetException(new SessionLostException("USB SERVICE session ended.", exception));
        if (wasActive) SessionLost?.Invoke(this, EventArgs.Empty);
    }

    private async Task StopConnectionAsync()
    {
        // If EndSession already set Stopped, oldState is Stopped and SessionLost is not raised a
        // second time.
        var oldState = State;
        SetState(SessionState.Stopped);
        _lifetime.Cancel();
        // Completing the writer makes any later TryWrite fail and ends the writer loop's
        // enumeration.
        _writes.Writer.TryComplete();
        foreach (var entry in _pending.Values) entry.Completion.TrySetException(new SessionLostException("USB SERVICE session stopped.", null));
        // Disposing the connection unblocks reads and writes in progress so that the loops can
        // finish.
        if (_connection is not null) await _connection.DisposeAsync().ConfigureAwait(false);
        if (_reader is not null) await ObserveAsync(_reader).ConfigureAwait(false);
        if (_writer is not null) await ObserveAsync(_writer).ConfigureAwait(false);
        if (_heartbeat is not null) await ObserveAsync(_heartbeat).ConfigureAwait(false);
        // Drained only after the writer loop has finished, so it does not race the single reader;
        // each unsent frame's sender is failed.
        while (_writes.Reader.TryRead(out var pending))
        {
            _backpressure.WriteDequeued();
            pending.Written.TrySetException(new SessionLostException("USB SERVICE session stopped.", null));
        }
        if (oldState == SessionState.Active) SessionLost?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Loop failures were already handled inside each loop, so teardown only waits for the loops to
    /// finish.
    /// </summary>
    private static async Task ObserveAsync(Task task) { try { await task.ConfigureAwait(false); } catch { } }
    /// <summary>
    /// Asynchronous continuations keep awaiting requests from running inline on the loop that
    /// completes their signal.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static TaskCompletionSource<T> NewSignal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    private void SetState(SessionState state)
    {
        // Setting the same state again raises no StateChanged event.
        if (State == state)
            return;
        State = state;
        _logger.LogInformation(
            "USB SERVICE session state changed. State={State} Port={Port}",
            state,
            _options.PortName);
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(state));
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await StopConnectionAsync().ConfigureAwait(false);
        // After disposal, a later StartAsync fails on the disposed lock.
        _startLock.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// The command is kept so that Dispatch can check that a response matches its request.
    /// </summary>
    private sealed record Pending(string Command, TaskCompletionSource<WireMessage> Completion);
    /// <summary>
    /// Written is completed by the writer loop once the bytes have been sent.
    /// </summary>
    private sealed record Outgoing(byte[] Bytes, TaskCompletionSource Written);
}
