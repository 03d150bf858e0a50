/*
 * Each connection owns a socket, a write channel and three loops: the reader decodes frames and
 * routes replies to waiting requests through the shared pending table, the writer drains queued
 * request bytes in order, and the heartbeat probes an idle link. Requests pass the backpressure
 * guard, register a pending entry under a rented id, queue their bytes and wait on one token for
 * both the write and the reply. Any loop failure goes through EndSession, which fails waiters and
 * hands cleanup to StopConnectionAsync and possibly ReconnectLoopAsync. StartAsync, the reconnect
 * loop and DisposeAsync serialize on _startLock, and only ConnectAsync installs a new connection.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuavaNor.DraroDex.Protocol;
using QuavaNor.DraroDex.Protocol.Correlation;
using QuavaNor.DraroDex.Protocol.Messages;
using QuavaNor.DraroDex.Protocol.Requests;

namespace QuavaNor.DraroDex.Transport;

/// <summary>
/// Operational session over Ethernet (JSON lines over TCP). It follows UsbDeviceSession: the device
/// is identified on connect, a heartbeat runs while Active and responses are matched by request id.
/// A lost session reconnects with ReconnectPolicy when ReconnectAutomatically is set, otherwise it
/// ends Faulted.
/// </summary>
public sealed class TcpDeviceSession : IDeviceTransport
{
    private readonly TcpSessionOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<TcpDeviceSession> _logger;
    private readonly ReconnectPolicy _reconnectPolicy;
    private readonly IAsyncDelay _delay;
    /// <summary>
    /// Maps each in-flight request id to its command and completion; Dispatch completes entries
    /// from the reader loop, and EndSession or StopConnectionAsync fail them all.
    /// </summary>
    private readonly ConcurrentDictionary<uint, Pending> _pending = new();
    /// <summary>
    /// Ids are rented per request and released only after the pending entry is removed, so an id is
    /// not reused while a reply could still match it.
    /// </summary>
    private readonly RequestIdAllocator _ids = new(1);
    private readonly CancellationTokenSource _disposal = new();
    /// <summary>
    /// Serializes StartAsync, each reconnect attempt and DisposeAsync, so only one ConnectAsync
    /// runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly RequestBackpressure _backpressure;
    /// <summary>
    /// The current connection; installed by ConnectAsync and cleared by StopConnectionAsync only
    /// while it still refers to the stopped one.
    /// </summary>
    private Connection? _connection;
    private Task? _reconnect;
    /// <summary>
    /// Failure count fed to ReconnectPolicy.GetDelay; reset to 0 when a session ends after staying
    /// up at least StableSessionReset.
    /// </summary>
    private int _consecutiveFailures;
    private int _disposed;

    public TcpDeviceSession(
        TcpSessionOptions options,
        TimeProvider? timeProvider = null,
        ILogger<TcpDeviceSession>? logger = null,
        ReconnectPolicy? reconnectPolicy = null,
        IAsyncDelay? delay = null)
    {
        _options = options;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _backpressure = new RequestBackpressure(options.MaximumInFlightRequests);
        _logger = logger ?? NullLogger<TcpDeviceSession>.Instance;
        _reconnectPolicy = reconnectPolicy ?? new ReconnectPolicy();
        _delay = delay ?? new TimeProviderDelay(_timeProvider);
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
        await _startLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (State == SessionState.Active)
                return;
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            try
            {
                await ConnectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // ConnectAsync leaves the state at Connecting or Identifying when it fails, so a
                // failed manual start is reported as Stopped before the exception propagates.
                SetState(SessionState.Stopped);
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
        // The connection is copied into a local so a concurrent stop clearing _connection cannot
        // affect this call; requests during Identifying or Reconnecting are refused here.
        if (State != SessionState.Active || _connection is not { } connection)
            throw new SessionLostException("No identified TCP session is active.", null);
        return SendCoreAsync(connection, command, parameters, deadline ?? _options.RequestDeadline, cancellationToken);
    }

    /// <summary>
    /// Opens the socket, starts the loops and identifies the device. On failure the connection is
    /// torn down and the exception rethrown; the caller sets the resulting state.
    /// </summary>
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        SetState(SessionState.Connecting);
        var client = new TcpClient { NoDelay = true };
        var connection = new Connection(client, _timeProvider.GetTimestamp());
        try
        {
            // The connect deadline is linked with caller and disposal cancellation; the filter
            // below turns only a deadline expiry into TransportException, while caller or disposal
            // cancellation escapes as OperationCanceledException.
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposal.Token))
            {
                connect.CancelAfter(_options.ConnectDeadline);
                try
                {
                    await client.ConnectAsync(_options.Host, _options.Port, connect.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && !_disposal.IsCancellationRequested)
                {
                    throw new TransportException($"TCP session to {_options.Host}:{_options.Port} did not connect before the deadline.", ex);
                }
                catch (SocketException ex)
                {
                    throw new TransportException($"TCP session to {_options.Host}:{_options.Port} could not connect.", ex);
                }
            }
            // Stream and _connection are set before the loops start, since the loops read Stream
            // and StopConnectionAsync compares _connection.
            connection.Stream = client.GetStream();
            _connection = connection;
            SetState(SessionState.Identifying);
            // The reader must run before the handshake is sent, because the GET_DEVICE_INFO reply
            // can only complete through Dispatch.
            connection.Reader = ReaderLoopAsync(connection);
            connection.Writer = WriterLoopAsync(connection);
            WireMessage identity;
            try
            {
                // SendCoreAsync is called directly because SendAsync refuses every request while
                // State is Identifying.
                identity = await SendCoreAsync(
                    connection, "GET_DEVICE_INFO", null, _options.HandshakeDeadline, cancellationToken).ConfigureAwait(false);
            }
            catch (RequestDeadlineExceededException ex)
            {
                throw new TransportException("TCP session did not identify before the handshake deadline.", ex);
            }
            // A reply without data or product_id makes GetProperty throw, which the outer catch
            // handles like any other identify failure.
            var product = identity.Root.GetProperty("data").GetProperty("product_id").GetString();
            if (!string.Equals(product, ProtocolConstants.ProductId, StringComparison.Ordinal))
                throw new TransportException($"Unexpected product_id '{product}'.", null);
            // Set before State becomes Active: EndSession treats a zero ActiveTimestamp as a loss
            // during connect and leaves cleanup to the catch below.
            connection.ActiveTimestamp = _timeProvider.GetTimestamp();
            SetState(SessionState.Active);
            connection.Heartbeat = HeartbeatLoopAsync(connection);
            SessionEstablished?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // Any failure, including a product mismatch, stops the half-built connection so its
            // loops and socket do not outlive the attempt.
            await StopConnectionAsync(connection).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<WireMessage> SendCoreAsync(
        Connection connection, string command, object? parameters, TimeSpan deadline, CancellationToken cancellationToken)
    {
        // When no capacity is left the request fails at once instead of waiting for a slot.
        if (!_backpressure.TryEnter(requireIdle: false))
        {
            _backpressure.CapacityRejected();
            _logger.LogWarning(
                "TCP request rejected by capacity guard. Command={Command} Limit={Limit}",
                command,
                _options.MaximumInFlightRequests);
            throw new RequestCapacityExceededException(_options.MaximumInFlightRequests);
        }
        // Leave in the finally is paired with the successful TryEnter above; a rejected request
        // never reaches this try.
        try
        {
            return await SendAdmittedAsync(connection, command, parameters, deadline, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _backpressure.Leave();
        }
    }

    private async Task<WireMessage> SendAdmittedAsync(
        Connection connection, string command, object? parameters, TimeSpan deadline, CancellationToken cancellationToken)
    {
        var id = _ids.Rent();
        // Continuations run asynchronously so TrySetResult in Dispatch does not run the caller's
        // code on the reader loop and stall reading.
        var response = new TaskCompletionSource<WireMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the bytes are queued, so even an immediate reply finds
        // its waiter.
        if (!_pending.TryAdd(id, new Pending(command, response))) throw new InvalidOperationException("Duplicate request identifier.");
        try
        {
            // One token covers caller cancellation, connection end and the deadline, which spans
            // both the write and the reply.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, connection.Lifetime.Token);
            timeout.CancelAfter(deadline);
            // The write carries the same token and deadline, letting the writer loop skip it once
            // the request is cancelled or timed out.
            var write = new TcpQueuedWrite(
                ProtocolRequestWriter.Write(id, command, parameters), timeout.Token, _timeProvider, _timeProvider.GetTimestamp(), deadline);
            if (!_backpressure.TryEnqueueWrite())
            {
                _backpressure.CapacityRejected();
                throw new RequestCapacityExceededException(_options.MaximumInFlightRequests);
            }
            // On an unbounded channel TryWrite fails only once StopConnectionAsync has completed
            // it; the write count is then taken back to match TryEnqueueWrite.
            if (!connection.Writes.Writer.TryWrite(write))
            {
                _backpressure.WriteDequeued();
                throw new SessionLostException("The TCP session write queue is closed.", null);
            }
            try
            {
                await write.Written.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            finally
            {
                // A write still queued when the wait ends is never sent.
                write.TrySuppress();
            }
            _backpressure.Written();
            var result = await response.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            _backpressure.ResponseCompleted();
            // Any result other than OK is a device rejection, raised as DeviceRejectedException
            // with the raw error code rather than treated as a transport failure.
            if (!string.Equals(result.Result, "OK", StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "Device rejected TCP request. Command={Command} ErrorCode={ErrorCode}",
                    command,
                    result.RawErrorCode);
                throw new DeviceRejectedException(command, result.RawErrorCode);
            }
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filters are tried in order: caller cancellation wins, a timeout while the
            // connection is still alive counts as a deadline, and a connection end becomes
            // SessionLostException. Example: caller and lifetime untouched, deadline passed, gives
            // RequestDeadlineExceededException.
            _backpressure.Cancelled();
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !connection.Lifetime.IsCancellationRequested)
        {
            _backpressure.DeadlineExceeded();
            _logger.LogWarning(
                "TCP request deadline exceeded. Command={Command} DeadlineMs={DeadlineMs}",
                command,
                deadline.TotalMilliseconds);
            throw new RequestDeadlineExceededException(command);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && connection.Lifetime.IsCancellationRequested)
        {
            // A failure set by EndSession arrives as SessionLostException from the completion
            // itself; this path covers a cancelled lifetime seen first by the wait.
            throw new SessionLostException("TCP session ended while waiting for a response.", ex);
        }
        finally { _pending.TryRemove(id, out _); _ids.Release(id); }
    }

    private async Task ReaderLoopAsync(Connection connection)
    {
        var token = connection.Lifetime.Token;
        var decoder = new ProtocolStreamDecoder();
        // A read buffer sized to the client's largest frame on the wire; each read is pushed to
        // the decoder, which may yield zero or more results.
        var buffer = new byte[ProtocolConstants.ClientMaximumFrameWireBytes];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var read = await connection.Stream!.ReadAsync(buffer, token).ConfigureAwait(false);
                // A zero-byte read means the device closed its end.
                if (read == 0)
                {
                    EndSession(connection, new EndOfStreamException("The device closed the TCP session."));
                    return;
                }
                foreach (var result in decoder.Push(buffer.AsSpan(0, read), _timeProvider.GetElapsedTime(connection.StartedTimestamp)))
                {
                    if (result.IsSuccess) Dispatch(result.Message!);
                    else _logger.LogWarning("TCP frame dropped. Error={Error} Host={Host}", result.Error, _options.Host);
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception ex) { EndSession(connection, ex); }
    }

    private async Task WriterLoopAsync(Connection connection)
    {
        var token = connection.Lifetime.Token;
        try
        {
            // The only reader of the channel, so frames go out one at a time in queue order.
            await foreach (var item in connection.Writes.Reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                // Counted as dequeued before the suppression check so every queued write is
                // balanced, whether sent or not.
                _backpressure.WriteDequeued();
                // A request cancelled or past its deadline while queued is dropped, not sent.
                if (!item.TryBeginWrite()) continue;
                await connection.Stream!.WriteAsync(item.Bytes, token).ConfigureAwait(false);
                item.Written.TrySetResult();
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception ex) { EndSession(connection, ex); }
    }

    private async Task HeartbeatLoopAsync(Connection connection)
    {
        var token = connection.Lifetime.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(_options.HeartbeatInterval, _timeProvider, token).ConfigureAwait(false);
                // A heartbeat is skipped while any request is in flight; that request shows the
                // session is alive.
                if (!_backpressure.TryEnter(requireIdle: true))
                {
                    _backpressure.HeartbeatSkipped();
                    continue;
                }
                try
                {
                    _backpressure.HeartbeatSent();
                    // SendAdmittedAsync is called directly because the slot is already held
                    // through TryEnter; SendCoreAsync would admit it twice. A failed or rejected
                    // GET_CONFIG ends the session through the catch below.
                    await SendAdmittedAsync(connection, "GET_CONFIG", null, _options.HeartbeatDeadline, token)
                        .ConfigureAwait(false);
                }
                finally
                {
                    _backpressure.Leave();
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception ex) { EndSession(connection, ex); }
    }

    /// <summary>
    /// Runs on the reader loop; telemetry and event handlers are invoked synchronously there, so a
    /// slow handler delays further reads.
    /// </summary>
    private void Dispatch(WireMessage message)
    {
        // A response whose id is no longer pending, for example after a timeout removed the entry,
        // matches no branch and is dropped.
        if (message.Kind == WireMessageKind.Response && message.RequestId is { } requestId && _pending.TryGetValue(requestId, out var pending))
        {
            // A reply that reuses the id under another command fails the request instead of
            // handing it the wrong payload.
            if (!string.Equals(pending.Command, message.Command, StringComparison.Ordinal))
                pending.Completion.TrySetException(new TransportException($"Response command mismatch for request {requestId}.", null));
            else
                pending.Completion.TrySetResult(message);
        }
        else if (message.Kind == WireMessageKind.Telemetry) TelemetryReceived?.Invoke(this, message);
        else if (message.Kind == WireMessageKind.Event) EventReceived?.Invoke(this, message);
    }

    /// <summary>
    /// Ends an unexpectedly lost connection once, then reconnects or goes Faulted.
    /// </summary>
    private void EndSession(Connection connection, Exception exception)
    {
        // Loops may fail together; the exchange lets only the first caller act, and
        // StopConnectionAsync sets the same flag so a deliberate stop suppresses this path.
        if (Interlocked.Exchange(ref connection.Ended, 1) != 0) return;
        _logger.LogWarning(exception, "TCP session ended unexpectedly. Host={Host} Port={Port}", _options.Host, _options.Port);
        connection.Lifetime.Cancel();
        // Fails every pending request at once instead of leaving each to wait for its deadline.
        foreach (var entry in _pending.Values)
            entry.Completion.TrySetException(new SessionLostException("TCP session ended.", exception));
        connection.Client.Dispose();
        // A loss during connect or identify is left to the connect path, which stops the connection.
        if (connection.ActiveTimestamp == 0 || State != SessionState.Active) return;
        // A session that stayed up past StableSessionReset starts the backoff over.
        _consecutiveFailures = _timeProvider.GetElapsedTime(connection.ActiveTimestamp) >= _options.StableSessionReset
            ? 0
            : _consecutiveFailures + 1;
        // Example with StableSessionReset of 30 s: a session up 45 s resets the count to 0, one up
        // 5 s after two failures raises it to 3. Disposal also rules out a reconnect.
        var reconnect = _options.ReconnectAutomatically && _disposed == 0;
        SetState(reconnect ? SessionState.Reconnecting : SessionState.Faulted);
        SessionLost?.Invoke(this, EventArgs.Empty);
        // The stop task is started but not awaited, because EndSession runs inside one of the
        // loops StopConnectionAsync waits for; ReconnectLoopAsync awaits it before its first
        // attempt.
        var stopped = StopConnectionAsync(connection);
        // Kept so DisposeAsync can wait for the stop or reconnect work to finish.
        _reconnect = reconnect ? ReconnectLoopAsync(stopped) : stopped;
    }

    private async Task ReconnectLoopAsync(Task stopped)
    {
        var token = _disposal.Token;
        try
        {
            // No new socket is opened until the old connection's loops have all exited.
            await stopped.ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                // ReconnectPolicy picks the delay from the failure count; disposal cancels the
                // wait.
                await _delay.DelayAsync(_reconnectPolicy.GetDelay(_consecutiveFailures), token).ConfigureAwait(false);
                await _startLock.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // StartAsync may have connected meanwhile.
                    if (State == SessionState.Active) return;
                    await ConnectAsync(token).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    _consecutiveFailures++;
                    _logger.LogWarning(ex, "TCP reconnect failed. Host={Host} Port={Port} Failures={Failures}",
                        _options.Host, _options.Port, _consecutiveFailures);
                    // A failed attempt left the state at Connecting or Identifying, so it is set
                    // back to Reconnecting before the next delay.
                    SetState(SessionState.Reconnecting);
                }
                finally
                {
                    _startLock.Release();
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private async Task StopConnectionAsync(Connection connection)
    {
        // Marking the connection ended first makes any later EndSession from its loops return at
        // once, so a deliberate stop never starts a reconnect.
        Interlocked.Exchange(ref connection.Ended, 1);
        connection.Lifetime.Cancel();
        // Completing the channel ends the writer's ReadAllAsync and makes new TryWrite calls fail.
        connection.Writes.Writer.TryComplete();
        foreach (var entry in _pending.Values) entry.Completion.TrySetException(new SessionLostException("TCP session stopped.", null));
        // The socket is closed before the loops are awaited so that a blocked read can return.
        connection.Client.Dispose();
        // The loops catch their own exceptions; ObserveAsync only guards each await.
        if (connection.Reader is not null) await ObserveAsync(connection.Reader).ConfigureAwait(false);
        if (connection.Writer is not null) await ObserveAsync(connection.Writer).ConfigureAwait(false);
        if (connection.Heartbeat is not null) await ObserveAsync(connection.Heartbeat).ConfigureAwait(false);
        // Frames still queued after the writer has exited are dropped here, keeping WriteDequeued
        // balanced with TryEnqueueWrite.
        while (connection.Writes.Reader.TryRead(out var queued))
        {
            _backpressure.WriteDequeued();
            queued.TrySuppress();
        }
        // A connection that has already been replaced is not cleared, so a late stop cannot drop a
        // newer session.
        if (ReferenceEquals(_connection, connection)) _connection = null;
    }

    private static async Task ObserveAsync(Task task) { try { await task.ConfigureAwait(false); } catch { } }

    private void SetState(SessionState state)
    {
        // Repeated states raise no StateChanged event.
        if (State == state)
            return;
        State = state;
        _logger.LogInformation(
            "TCP session state changed. State={State} Host={Host} Port={Port}",
            state,
            _options.Host,
            _options.Port);
        // Raised synchronously on whichever thread changed the state, which can be a loop or a
        // holder of _startLock.
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(state));
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling disposal first ends a running reconnect loop, which is awaited before the
        // lock is taken so it cannot be holding the lock.
        _disposal.Cancel();
        if (_reconnect is not null) await ObserveAsync(_reconnect).ConfigureAwait(false);
        await _startLock.WaitAsync().ConfigureAwait(false);
        // Captured before the state becomes Stopped so SessionLost is raised only when a live
        // session is torn down.
        var wasActive = State == SessionState.Active;
        // Stopped is set before the connection stops, so an EndSession racing from a loop sees a
        // non-Active state and does not reconnect.
        SetState(SessionState.Stopped);
        if (_connection is { } connection) await StopConnectionAsync(connection).ConfigureAwait(false);
        if (wasActive) SessionLost?.Invoke(this, EventArgs.Empty);
        _startLock.Dispose();
        _disposal.Dispose();
    }

    /// <summary>
    /// The command is kept so Dispatch can check that the reply names the same command.
    /// </summary>
    private sealed record Pending(string Command, TaskCompletionSource<WireMessage> Completion);

    /// <summary>
    /// One socket and its loops; a reconnect makes a new one.
    /// </summary>
    private sealed class Connection(TcpClient client, long startedTimestamp)
    {
        public TcpClient Client { get; } = client;
        /// <summary>
        /// Origin for the elapsed time handed to the decoder.
        /// </summary>
        public long StartedTimestamp { get; } = startedTimestamp;
        /// <summary>
        /// Cancelled when the connection ends; every loop and request on it links to this token.
        /// </summary>
        public CancellationTokenSource Lifetime { get; } = new();
        /// <summary>
        /// Unbounded, with the writer loop as the only reader and any number of requests writing.
        /// </summary>
        public Channel<TcpQueuedWrite> Writes { get; } = Channel.CreateUnbounded<TcpQueuedWrite>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        public NetworkStream? Stream { get; set; }
        public Task? Reader { get; set; }
        public Task? Writer { get; set; }
        public Task? Heartbeat { get; set; }
        /// <summary>
        /// Zero until identification succeeds; EndSession relies on that to tell a failed connect
        /// from a lost session.
        /// </summary>
        public long ActiveTimestamp { get; set; }
        /// <summary>
        /// A field rather than a property so Interlocked.Exchange can take it by reference; 1 once
        /// the connection has ended.
        /// </summary>
        public int Ended;
    }
}
