namespace QuavaNor.DraroDex.Protocol.Correlation;

/// <summary>
/// Client request-identifier allocator for the half-duplex exchange. Identifier
/// zero is reserved, so allocation wraps from 0xffffffff back to 1.
/// </summary>
public sealed class RequestIdAllocator
{
    private readonly object _gate = new();
    private readonly HashSet<uint> _active = [];
    private uint _next;

    /// <summary>Creates an allocator; an invalid candidate is normalized to 1.</summary>
    public RequestIdAllocator(uint firstCandidate = 1)
    {
        _next = firstCandidate == 0 ? 1u : firstCandidate;
    }

    /// <summary>Gets the number of currently active identifiers.</summary>
    public int ActiveCount
    {
        get
        {
            lock (_gate)
            {
                return _active.Count;
            }
        }
    }

    /// <summary>Rents a free non-zero identifier.</summary>
    public uint Rent()
    {
        lock (_gate)
        {
            // One attempt per nonzero identifier (0xffffffff of them), so every value is tried
            // once before all are declared active.
            for (ulong attempts = 0; attempts < uint.MaxValue; attempts++)
            {
                var candidate = _next;
                _next++;
                // Skips zero on wraparound, so _next is never zero.
                if (_next == 0)
                {
                    _next = 1;
                }

                // Add fails for identifiers still active, which are skipped.
                if (candidate != 0 && _active.Add(candidate))
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException("All request identifiers are active.");
        }
    }

    /// <summary>Removes an active identifier; repeated release is a harmless no-op.</summary>
    public bool Release(uint requestId)
    {
        lock (_gate)
        {
            // False when the identifier was never rented or already released.
            return _active.Remove(requestId);
        }
    }

    /// <summary>Returns whether an identifier is currently active.</summary>
    public bool IsActive(uint requestId)
    {
        lock (_gate)
        {
            return _active.Contains(requestId);
        }
    }

    /// <summary>Clears all active identifiers, including after stream generation change.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // The counter is not reset, so identifiers keep advancing after a clear.
            _active.Clear();
        }
    }
}
