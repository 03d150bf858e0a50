/*
 * Persists the latest power-toggle record for each device identity in one JSON file that holds a
 * dictionary keyed by identity. LoadAsync and SaveAsync take the same one-slot semaphore and
 * re-read the whole file, so calls on one instance run one at a time and a save never works from
 * data read before another save on that instance finished. SaveAsync replaces only its record's
 * entry and then rewrites the entire dictionary.
 */
using System.Text.Json;

namespace QuavaNor.DraroDex.DeviceSdk;

public sealed record PowerOperationRecord(string DeviceIdentity, uint OperationId, Domain.OperationState State);

public interface IPowerOperationStore
{
    ValueTask<PowerOperationRecord?> LoadAsync(string deviceIdentity, CancellationToken cancellationToken = default);
    ValueTask SaveAsync(PowerOperationRecord record, CancellationToken cancellationToken = default);
}

public sealed class JsonFilePowerOperationStore(string path) : IPowerOperationStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async ValueTask<PowerOperationRecord?> LoadAsync(string deviceIdentity, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a wait cancelled before the slot is taken never
        // releases a slot it did not hold.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadAsync(cancellationToken).ConfigureAwait(false);
            return records.GetValueOrDefault(deviceIdentity);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask SaveAsync(PowerOperationRecord record, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await ReadAsync(cancellationToken).ConfigureAwait(false);
            records[record.DeviceIdentity] = record;
            var fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // Serializing into a sibling .tmp file and then moving it over the target means a
            // failure during serialization leaves the previous file untouched.
            var temporary = fullPath + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, records, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, PowerOperationRecord>> ReadAsync(CancellationToken cancellationToken)
    {
        // A missing file and a file containing JSON null both read as an empty dictionary, so the
        // first save creates the file.
        if (!File.Exists(path))
        {
            return new Dictionary<string, PowerOperationRecord>(StringComparer.Ordinal);
        }

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var records = await JsonSerializer.DeserializeAsync<Dictionary<string, PowerOperationRecord>>(stream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return records ?? new Dictionary<string, PowerOperationRecord>(StringComparer.Ordinal);
    }
}
