using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuavaNor.DraroDex.FirmwareUpdate.Core;

/// <summary>
/// Paths to the image and metadata, passed to the package validator.
/// </summary>
public sealed record FirmwarePackageSource(string ImagePath, string MetadataPath);
