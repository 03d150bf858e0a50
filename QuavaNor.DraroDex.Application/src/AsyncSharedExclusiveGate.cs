/*
 * Leases are handed out from the gate, and disposing a lease gives back what it took. Readers
 * share one hold on _roomEmpty: the first reader in takes it and the last reader out releases it.
 * A writer holds both _turnstile and _roomEmpty for the whole lease.
 */
namespace QuavaNor.DraroDex.Application;

// Shared mode admits unlimited readers but blocks writers. Exclusive admits one
// writer and blocks all new readers. The FIFO turnstile prevents writer starvation.
internal sealed class AsyncSharedExclusiveGate
{
    /// <summary>
    /// A writer holds this until it exits, so new readers queue at their first wait behind it.
    /// </summary>
    private readonly SemaphoreSlim _turnstile = new(1, 1);
    /// <summary>
    /// Guards _readers, so only one reader at a time can change the count or take and release the
    /// room.
    /// </summary>
    private readonly SemaphoreSlim _readerGate = new(1, 1);
    private readonly SemaphoreSlim _roomEmpty = new(1, 1);
    private int _readers;

    public async Task<Lease> EnterSharedAsync(CancellationToken cancellationToken)
    {
        await _turnstile.WaitAsync(cancellationToken).ConfigureAwait(false);
        _turnstile.Release();
        await _readerGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var acquiredRoom = false;
        try
        {
            // The count goes from 0 to 1 here. If a writer holds the room, this reader waits while
            // still holding _readerGate, so later readers wait too.
            if (_readers == 0)
            {
                await _roomEmpty.WaitAsync(cancellationToken).ConfigureAwait(false);
                acquiredRoom = true;
            }
            _readers++;
            return new Lease(this, exclusive: false);
        }
        catch
        {
            if (acquiredRoom) _roomEmpty.Release();
            throw;
        }
        finally
        {
            _readerGate.Release();
        }
    }

    public async Task<Lease> EnterExclusiveAsync(CancellationToken cancellationToken = default)
    {
        await _turnstile.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _roomEmpty.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new Lease(this, exclusive: true);
        }
        catch
        {
            _turnstile.Release();
            throw;
        }
    }

    private void ExitShared()
    {
        // This wait is synchronous and takes no token, so a dispose call blocks briefly if another
        // reader is inside the gate.
        _readerGate.Wait();
        try
        {
            // Example: with two readers, the first exit leaves 1 and the second leaves 0, which
            // frees the room for a writer.
            if (--_readers == 0) _roomEmpty.Release();
        }
        finally
        {
            _readerGate.Release();
        }
    }

    private void ExitExclusive()
    {
        _roomEmpty.Release();
        _turnstile.Release();
    }

    internal sealed class Lease : IDisposable
    {
        private readonly bool _exclusive;
        private AsyncSharedExclusiveGate? _owner;

        public Lease(AsyncSharedExclusiveGate owner, bool exclusive)
        {
            _exclusive = exclusive;
            _owner = owner;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: a second or concurrent call finds null and
            // releases nothing.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            if (_exclusive) owner.ExitExclusive();
            else owner.ExitShared();
        }
    }
}
