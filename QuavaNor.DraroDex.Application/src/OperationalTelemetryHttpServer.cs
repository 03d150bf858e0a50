/*
 * Serves the feed's latest snapshot JSON over a minimal HTTP/1.1 exchange on a loopback TCP
 * socket. The constructor validates its arguments, binds and starts the listener, then launches
 * the accept loop. Each accepted connection that gets a free slot runs as a tracked task: it reads
 * only the request line, within a header size limit, and sends one response before the connection
 * closes. Errors map to fixed JSON bodies, and 200 replies are throttled across all clients to one
 * per minimum interval. Disposal cancels the shared lifetime token, stops the listener, and waits
 * for the accept loop and every tracked client task.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavaNor.DraroDex.Application;

/// <summary>
/// Loopback-only, single-resource HTTP listener for the bounded local telemetry API.
/// Requests are answered from the feed's latest published snapshot. A client-slot gate
/// bounds concurrent connections; a separate rate gate bounds successful responses.
/// </summary>
public sealed class OperationalTelemetryHttpServer : IAsyncDisposable
{
    /// <summary>HTTP path exposed by the local service.</summary>
    public const string Path = "/api/v1/telemetry";

    /// <summary>Default number of open local connections the listener will service.</summary>
    public const int DefaultMaximumConcurrentClients = 8;

    /// <summary>
    /// The headers must end within 8192 bytes. Otherwise the client gets no response and the
    /// connection is simply closed.
    /// </summary>
    private const int MaximumRequestHeaderBytes = 8192;

    /// <summary>
    /// These bodies are encoded once and shared by every response of their kind, so error paths
    /// encode no body bytes per request.
    /// </summary>
    private static readonly byte[] UnavailableBody =
        Encoding.UTF8.GetBytes("{\"error\":\"telemetry_unavailable\"}");
    private static readonly byte[] BadRequestBody =
        Encoding.UTF8.GetBytes("{\"error\":\"bad_request\"}");
    private static readonly byte[] NotFoundBody =
        Encoding.UTF8.GetBytes("{\"error\":\"not_found\"}");
    private static readonly byte[] MethodNotAllowedBody =
        Encoding.UTF8.GetBytes("{\"error\":\"method_not_allowed\"}");
    private static readonly byte[] RateLimitedBody =
        Encoding.UTF8.GetBytes("{\"error\":\"rate_limited\"}");

    private readonly IOperationalTelemetryFeed _feed;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds in-flight client tasks by id so DisposeAsync can await them. Each task removes its own
    /// entry when it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _clientTasks = new();
    private readonly TimeProvider _timeProvider;
    private readonly object _rateGate = new();
    private readonly TimeSpan _minimumRequestInterval;
    private readonly Action<Exception>? _reportFailure;
    /// <summary>
    /// Counts free connection slots. The accept loop takes a slot without waiting, and
    /// HandleClientWithSlotAsync releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _clientSlots;
    private readonly Task _acceptTask;
    /// <summary>
    /// Holds the TimeProvider timestamp of the last permitted 200 response. It is read only once
    /// _hasSuccessfulRequest is true, so the very first request is never throttled.
    /// </summary>
    private long _lastSuccessfulRequestTimestamp;
    private bool _hasSuccessfulRequest;
    /// <summary>
    /// Holds 0 or 1. It is swapped with Interlocked.Exchange so only the first DisposeAsync call
    /// runs the teardown.
    /// </summary>
    private int _disposed;
    private long _nextClientId;

    /// <summary>Create the HTTP listener at construction so its effective bind is observable immediately.</summary>
    public OperationalTelemetryHttpServer(
        IOperationalTelemetryFeed feed,
        IPAddress address,
        int port,
        TimeProvider? timeProvider = null,
        TimeSpan? minimumRequestInterval = null,
        int maximumConcurrentClients = DefaultMaximumConcurrentClients,
        Action<Exception>? reportFailure = null)
    {
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        ArgumentNullException.ThrowIfNull(address);
        if (!IPAddress.IsLoopback(address))
        {
            throw new ArgumentException(
                "The telemetry API must bind to a loopback address.",
                nameof(address));
        }
        // Port 0 is accepted and lets the operating system pick a free port, which is read back
        // after Start.
        if (port is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }
        _timeProvider = timeProvider ?? TimeProvider.System;
        _minimumRequestInterval = minimumRequestInterval ?? TimeSpan.FromSeconds(1);
        _reportFailure = reportFailure;
        if (_minimumRequestInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumRequestInterval),
                "The request interval must be positive.");
        }
        if (maximumConcurrentClients <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumConcurrentClients),
                "The client limit must be positive.");
        }
        _clientSlots = new SemaphoreSlim(maximumConcurrentClients, maximumConcurrentClients);

        _listener = new TcpListener(address, port);
        _listener.Start();
        // The endpoint is read after Start, so an OS-chosen port appears here. For example, asking
        // for port 0 might yield 49731, and Url then ends with :49731/api/v1/telemetry.
        var endpoint = (IPEndPoint)_listener.LocalEndpoint;
        Address = endpoint.Address;
        Port = endpoint.Port;
        Url = $"http://{FormatHost(Address)}:{Port}{Path}";
        // The loop starts last so it only sees fully initialised fields.
        _acceptTask = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Effective bound loopback address, including an operating-system assigned address.</summary>
    public IPAddress Address { get; }

    /// <summary>Effective bound TCP port.</summary>
    public int Port { get; }

    /// <summary>Loopback URL for the single read-only resource.</summary>
    public string Url { get; }

    /// <summary>Stop the listener and wait for test/service teardown; client tasks have finite socket timeouts.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime.Cancel();
        _listener.Stop();
        try { await _acceptTask.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // Stopping the listener can surface as SocketException on the next
        // AcceptTcpClientAsync once disposal races with the accept loop.
        // Expected during teardown; the cancellation token has already been
        // observed by the loop and tasks already in their handler will exit
        // through its timeout-driven cancellation path.
        catch (SocketException) when (_lifetime.IsCancellationRequested) { }
        // The accept loop has already ended at this point, so no new entries can be added while
        // these tasks are awaited.
        var clients = _clientTasks.Values.ToArray();
        if (clients.Length > 0)
        {
            try { await Task.WhenAll(clients).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        }
        // The semaphore is disposed only after every client task, each of which calls Release, has
        // finished.
        _clientSlots.Dispose();
        _lifetime.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { break; }
            catch (SocketException) when (_lifetime.IsCancellationRequested) { break; }

            // Wait(0) never blocks. When every slot is taken, the connection is closed at once
            // without a response; with the default limit, the ninth concurrent client is dropped
            // this way.
            if (!_clientSlots.Wait(0))
            {
                client.Dispose();
                continue;
            }
            var clientId = Interlocked.Increment(ref _nextClientId);
            // The slot was acquired synchronously above while this task is still unstarted.
            // Prevent start until its capacity-owning completion action has been registered;
            // otherwise a fast client could release the gate before its table entry exists.
            var registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The call runs only until it awaits registered, which is still incomplete, so it
            // returns here before touching the client.
            var task = HandleClientWithSlotAsync(clientId, client, _lifetime.Token, registered.Task);
            // This throw escapes AcceptLoopAsync, which faults _acceptTask and resurfaces from
            // DisposeAsync.
            if (!_clientTasks.TryAdd(clientId, task))
            {
                throw new InvalidOperationException(
                    "Duplicate telemetry HTTP client identifier.");
            }
            registered.SetResult();
        }
    }

    private async Task HandleClientWithSlotAsync(
        long clientId, TcpClient client, CancellationToken serverCancellation, Task registered)
    {
        await registered.ConfigureAwait(false);
        try
        {
            await HandleClientAsync(client, serverCancellation).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Exceptions that HandleClientAsync does not absorb are reported here instead of
            // faulting the task, so Task.WhenAll in DisposeAsync does not rethrow them.
            _reportFailure?.Invoke(exception);
        }
        finally
        {
            _clientSlots.Release();
            _clientTasks.TryRemove(clientId, out _);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken serverCancellation)
    {
        using (client)
        using (var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(serverCancellation))
        {
            // Reading and writing together get 5 seconds per connection, so a slow or idle client
            // cannot hold a slot indefinitely. Server disposal cancels this earlier through the
            // link.
            requestLifetime.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                var stream = client.GetStream();
                var requestLine = await ReadRequestLineAsync(stream, requestLifetime.Token).ConfigureAwait(false);
                if (requestLine is null) return;
                // A request line such as GET /api/v1/telemetry HTTP/1.1 splits into method, target
                // and version. RemoveEmptyEntries tolerates repeated spaces, and the version is
                // not inspected.
                var parts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3)
                {
                    await WriteResponseAsync(stream, 400, "Bad Request", BadRequestBody, requestLifetime.Token).ConfigureAwait(false);
                    return;
                }
                // The method comparison is ordinal and case-sensitive, so a lowercase get receives
                // 405.
                if (!string.Equals(parts[0], "GET", StringComparison.Ordinal))
                {
                    await WriteResponseAsync(
                        stream, 405, "Method Not Allowed", MethodNotAllowedBody,
                        requestLifetime.Token, "Allow: GET\r\n").ConfigureAwait(false);
                    return;
                }
                // The query string is dropped before matching: /api/v1/telemetry?x=1 matches, but
                // a trailing slash or an absolute-form target gets 404.
                var target = parts[1].Split('?', 2, StringSplitOptions.None)[0];
                if (!string.Equals(target, Path, StringComparison.Ordinal))
                {
                    await WriteResponseAsync(stream, 404, "Not Found", NotFoundBody, requestLifetime.Token).ConfigureAwait(false);
                    return;
                }
                // The snapshot is read once, so the availability check and the body use the same
                // snapshot.
                var snapshot = _feed.Latest;
                if (snapshot is null)
                {
                    await WriteResponseAsync(
                        stream, 503, "Service Unavailable", UnavailableBody,
                        requestLifetime.Token).ConfigureAwait(false);
                    return;
                }
                // The permit is checked only after the method, path and snapshot checks pass.
                // Because of this, 400, 404, 405 and 503 answers never consume it.
                if (!TryAcquireRequestPermit())
                {
                    await WriteResponseAsync(
                        stream, 429, "Too Many Requests", RateLimitedBody,
                        requestLifetime.Token, "Retry-After: 1\r\n").ConfigureAwait(false);
                    return;
                }
                await WriteResponseAsync(
                    stream, 200, "OK", Encoding.UTF8.GetBytes(snapshot.Json), requestLifetime.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    private bool TryAcquireRequestPermit()
    {
        lock (_rateGate)
        {
            var now = _timeProvider.GetTimestamp();
            // Take the default 1 second interval. A request 0.4 s after the last 200 gets 429 and
            // leaves the timestamp unchanged, so a request at 1.0 s succeeds.
            if (_hasSuccessfulRequest &&
                _timeProvider.GetElapsedTime(_lastSuccessfulRequestTimestamp, now)
                    < _minimumRequestInterval)
            {
                return false;
            }
            _lastSuccessfulRequestTimestamp = now;
            _hasSuccessfulRequest = true;
            return true;
        }
    }

    private static async Task<string?> ReadRequestLineAsync(
        NetworkStream stream, CancellationToken cancellationToken)
    {
        // Read directly into the fixed header buffer instead of appending one byte at a
        // time.
        var buffer = new byte[MaximumRequestHeaderBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length, buffer.Length - length), cancellationToken).ConfigureAwait(false);
            // The peer closed the connection before the blank line ending the headers arrived, so
            // there is nothing to answer.
            if (read == 0) return null;
            length += read;
            // Every read rescans the whole received prefix, because the terminator may straddle
            // two reads.
            var end = HeaderEnd(buffer.AsSpan(0, length));
            if (end >= 0)
            {
                // Searching up to end + 2 includes the terminator's first CRLF, so a request with
                // no header lines still finds its line end. A leading CRLF gives a zero-length
                // line, which yields null, and ASCII decoding turns non-ASCII bytes into question
                // marks.
                var firstLineEnd = buffer.AsSpan(0, end + 2).IndexOf("\r\n"u8);
                return firstLineEnd > 0
                    ? Encoding.ASCII.GetString(buffer, 0, firstLineEnd)
                    : null;
            }
        }
        // The buffer filled up without a terminator, which counts as an unanswerable request.
        return null;
    }

    private static int HeaderEnd(ReadOnlySpan<byte> buffer) => buffer.IndexOf("\r\n\r\n"u8);

    private static async Task WriteResponseAsync(
        NetworkStream stream, int statusCode, string reason, byte[] body,
        CancellationToken cancellationToken, string additionalHeaders = "")
    {
        // Content-Length is the body's byte count. Connection: close, together with disposing the
        // client afterwards, limits each connection to exactly one request.
        var headers =
            $"HTTP/1.1 {statusCode} {reason}\r\n" +
            "Content-Type: application/json; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\n" +
            additionalHeaders +
            "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string FormatHost(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{address}]"
            : address.ToString();
}
