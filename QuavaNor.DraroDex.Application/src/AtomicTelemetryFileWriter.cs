using System.Text;

namespace QuavaNor.DraroDex.Application;

public interface IAtomicTelemetryFileWriter
{
    Task WriteAsync(string content, CancellationToken cancellationToken);
}

/// <summary>
/// Replaces the whole file through a temporary file in the same directory, so readers see either
/// the old or the complete new content, never a partial one.
/// </summary>
public sealed class AtomicTelemetryFileWriter : IAtomicTelemetryFileWriter
{
    private readonly string _path;

    /// <summary>A blank or malformed path throws ArgumentException here.</summary>
    public AtomicTelemetryFileWriter(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An output path is required.", nameof(path));
        _path = Path.GetFullPath(path);
    }

    public async Task WriteAsync(string content, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content), cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
}
