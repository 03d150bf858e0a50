using System.IO.Compression;
using Microsoft.Extensions.Logging;
using QuavaNor.DraroDex.Diagnostics;

namespace QuavaNor.DraroDex.Tests.Diagnostics;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "draro-diag-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    [Theory]
    [InlineData("Authorization: Bearer abc123", "Authorization: ***REDACTED***")]
    [InlineData("token = abc;x", "token = ***REDACTED***;x")]
    [InlineData("GET http://user:pa55@host/x", "GET http://***REDACTED***@host/x")]
    [InlineData("plain text stays", "plain text stays")]
    public void Redactor_hides_secret_values(string input, string expected)
        => Assert.Equal(expected, SensitiveDataRedactor.Redact(input));

    [Fact]
    public void Log_session_writes_app_and_error_logs_redacted_with_fixed_properties()
    {
        using (var session = DiagnosticLogSession.Create(
                   new DiagnosticLogOptions { DirectoryPath = _directory, FallbackDirectoryPath = "" },
                   new Dictionary<string, object?> { ["ApplicationVersion"] = "9.8.7" }))
        {
            var logger = session.CreateLogger("Test");
            logger.LogInformation("connected with password={Password} and token=abc", "hunter2");
            logger.LogError("failed Authorization: Bearer sekret");
            logger.LogInformation("settings {Settings}", new Dictionary<string, string> { ["Password"] = "dictsecret" });
        }

        var app = ReadAll("app-*.log");
        var errors = ReadAll("errors-*.log");
        Assert.Contains("connected with", app);
        Assert.Contains("9.8.7", app);
        Assert.DoesNotContain("hunter2", app);
        Assert.DoesNotContain("dictsecret", app);
        Assert.DoesNotContain("sekret", app + errors);
        Assert.Contains("failed Authorization: ***REDACTED***", errors);
        Assert.DoesNotContain("connected with", errors);
    }

    [Fact]
    public async Task Support_service_previews_a_period_and_packages_redacted_lines()
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, "app-20261201.log"), "2026 [INF] x: pwd=open\n");
        File.WriteAllText(Path.Combine(_directory, "errors-20261201.log"), "2026 [ERR] x: secret=s1\nlater plain line\n");
        File.WriteAllText(Path.Combine(_directory, "app-20261110.log"), "old\n");
        File.WriteAllText(Path.Combine(_directory, "notes.txt"), "not a log\n");
        var service = new DiagnosticSupportService(_directory);

        var preview = await service.PreviewPackageAsync("host token=t0",
            period: new DiagnosticLogPeriod(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 2)));
        Assert.Equal(["app-20261201.log", "errors-20261201.log"], preview.LogFiles.Select(file => file.Name));
        Assert.Equal("host token=***REDACTED***", preview.SystemInformation);
        Assert.Equal("2026 [ERR] x: secret=***REDACTED***", await service.ReadLastSignificantErrorAsync());
        await Assert.ThrowsAsync<ArgumentException>(() => service.PreviewPackageAsync("",
            period: new DiagnosticLogPeriod(new DateOnly(2026, 12, 2), new DateOnly(2026, 12, 1))));

        var zipPath = Path.Combine(_directory, "out", "support.zip");
        await service.CreatePackageAsync(preview, zipPath);
        using var archive = ZipFile.OpenRead(zipPath);
        Assert.Equal(3, archive.Entries.Count);
        using var reader = new StreamReader(archive.GetEntry("app-20261201.log")!.Open());
        Assert.Equal("2026 [INF] x: pwd=***REDACTED***", reader.ReadLine());

        var forged = preview with { LogFiles = [new DiagnosticPackageFile("notes.txt", Path.Combine(_directory, "notes.txt"), 1, DateTimeOffset.UtcNow)] };
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CreatePackageAsync(forged, zipPath));
    }

    [Fact]
    public void Unhandled_exception_reporter_writes_the_emergency_log()
    {
        using var session = DiagnosticLogSession.Create(new DiagnosticLogOptions { DirectoryPath = _directory, FallbackDirectoryPath = "" });
        var reporter = new UnhandledExceptionReporter(
            new LoggerFactory([session]).CreateLogger<UnhandledExceptionReporter>(), session);

        reporter.ReportAppDomain(new InvalidOperationException("boom password=p1"), isTerminating: true);
        reporter.ReportAppDomain("not an exception", isTerminating: false);

        var lines = File.ReadAllLines(Path.Combine(_directory, "errors-emergency.log"));
        Assert.Equal(2, lines.Length);
        Assert.Contains("AppDomain | Unhandled exception; IsTerminating=True | System.InvalidOperationException: boom password=***REDACTED***", lines[0]);
        Assert.Contains("Unhandled non-CLR exception; IsTerminating=False |", lines[1]);
    }

    private string ReadAll(string pattern)
        => string.Concat(Directory.GetFiles(_directory, pattern).Select(path =>
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }));
}
