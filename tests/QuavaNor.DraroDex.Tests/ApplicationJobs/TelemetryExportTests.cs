/*
 * Tests the telemetry export jobs. The controller runs the HTTP API and the JSON, CSV and
 * BoltwoodWeather file writers from published feed documents. The tests also cover the API's
 * method, path and rate rules, which weather rows get written, CSV segment rotation and how a
 * failed file write is reported. PublishingFeed delivers documents to subscribers synchronously,
 * and each test works in its own temporary directory, removed in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using QuavaNor.DraroDex.Application;
using QuavaNor.DraroDex.Domain;
using static QuavaNor.DraroDex.Tests.ApplicationJobs.TelemetryFixtures;
using static QuavaNor.DraroDex.Tests.TestSupport;

namespace QuavaNor.DraroDex.Tests.ApplicationJobs;

public sealed class TelemetryExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("drarodex-export-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Controller_serves_the_api_and_writes_json_csv_and_boltwood_files_from_published_telemetry()
    {
        var feed = new PublishingFeed();
        var settings = new OperationalTelemetryExportSettings(
            true, FreeLoopbackPort(), true, Path.Combine(_directory, "telemetry.json"),
            true, Path.Combine(_directory, "csv"), true, Path.Combine(_directory, "boltwood.txt"));
        var store = new MemorySettingsStore();
        // The store holds nothing yet, so the controller starts from CreateDefault for the
        // directory. UpdateAsync must then both apply and save the new settings.
        await using var controller = new OperationalTelemetryExportController(
            feed, store, OperationalTelemetryExportSettings.CreateDefault(_directory));
        await controller.UpdateAsync(settings);
        Assert.Equal(settings, store.Saved);
        Assert.True(controller.Snapshot.ApiListening);
        using var http = new HttpClient();
        var url = controller.Snapshot.ApiUrl;

        // Before the first document is published, the API answers 503 Service Unavailable.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync(url)).StatusCode);

        var published = feed.Publish(Document(sequence: 3));
        // Each writer reports the last sequence it wrote, so the wait ends only when all three
        // have handled document 3.
        await WaitUntilAsync(() => controller.Snapshot is { JsonFile.LastSuccessfulSequence: 3, CsvFile.LastSuccessfulSequence: 3, BoltwoodFile.LastSuccessfulSequence: 3 });

        Assert.Equal(published.Json, await http.GetStringAsync(url));
        Assert.Equal(published.Json, await File.ReadAllTextAsync(settings.JsonFilePath));
        var csv = await File.ReadAllLinesAsync(Assert.Single(Directory.GetFiles(settings.CsvDirectoryPath)));
        // Values are rounded to one decimal, so pressure 1013.25 becomes 1013.3 and the dew point
        // 9.3. The validity flag comes last.
        Assert.Equal([OperationalTelemetryCsv.Header, "2026-03-01,21:00:00,20.0,1013.3,50.0,9.3,true"], csv);
        var local = TimeZoneInfo.ConvertTime(T0, TimeZoneInfo.Local);
        // The BoltwoodWeather line uses local time while the CSV row keeps UTC; both take pressure
        // and temperature from the same document.
        Assert.Equal($"{local:yyyy-MM-dd HH:mm:ss}; 1013.3; 20.0", await File.ReadAllTextAsync(settings.BoltwoodFilePath));
    }

    [Fact]
    public async Task Api_answers_only_get_on_its_path_and_limits_the_request_rate()
    {
        var feed = new PublishingFeed();
        // A one-minute interval ensures that a second served request within the test is limited.
        await using var server = new OperationalTelemetryHttpServer(feed, IPAddress.Loopback, 0, minimumRequestInterval: TimeSpan.FromMinutes(1));
        using var http = new HttpClient();
        var root = $"http://127.0.0.1:{server.Port}";

        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync(server.Url)).StatusCode);
        feed.Publish(Document());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(root + "/api/v1/other")).StatusCode);
        using (var bare = new TcpClient("127.0.0.1", server.Port))
        {
            // A hand-written HTTP/1.0 request still receives an HTTP/1.1 status line, so the
            // server handles raw TCP clients as well as HttpClient.
            await bare.GetStream().WriteAsync("GET /api/v1/other HTTP/1.0\r\n\r\n"u8.ToArray());
            Assert.StartsWith("HTTP/1.1 404", await new StreamReader(bare.GetStream()).ReadLineAsync());
        }
        var post = await http.PostAsync(server.Url, new StringContent("{}"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, post.StatusCode);
        Assert.Contains("GET", post.Content.Headers.Allow);
        // A query string on the API path is accepted. This first 200 comes after the 503, 404 and
        // 405 answers, so those did not use up the interval.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(server.Url + "?pretty=1")).StatusCode);
        // A second served GET within the minute is answered 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.GetAsync(server.Url)).StatusCode);
    }

    [Theory]
    [InlineData(DataQuality.Stale, true)]
    [InlineData(DataQuality.Fresh, false)]
    public void Csv_and_boltwood_lines_need_fresh_valid_weather(DataQuality quality, bool sampleValid)
    {
        // Both cases must yield no row: a valid sample in a stale snapshot, or fresh quality with
        // an invalid sample.
        var document = Document(weather: Weather(sampleValid: sampleValid), weatherQuality: quality);

        Assert.Null(OperationalTelemetryCsv.SerializeRow(document));
        Assert.Null(BoltwoodWeather.Serialize(document));
    }

    [Fact]
    public async Task Csv_writer_starts_a_segment_per_session_and_after_twelve_hours()
    {
        await using var writer = new RotatingWeatherCsvWriter(_directory);

        await writer.AppendAsync(T0, 1, "a");
        await writer.AppendAsync(T0.AddHours(11), 1, "b");
        await writer.AppendAsync(T0.AddHours(12), 1, "c");
        await writer.AppendAsync(T0.AddHours(13), 2, "d");
        // Disposing before reading flushes the files, and the await using disposes the writer a
        // second time at the end.
        await writer.DisposeAsync();

        string[] Rows(DateTimeOffset at, long session, int part) =>
            File.ReadAllLines(writer.PathFor(at, session, part));
        Assert.Equal([OperationalTelemetryCsv.Header, "a", "b"], Rows(T0, 1, 1));
        // Eleven hours after the segment start stays in part 1. Twelve hours opens part 2, and a
        // new session id restarts at part 1.
        Assert.Equal([OperationalTelemetryCsv.Header, "c"], Rows(T0.AddHours(12), 1, 2));
        Assert.Equal([OperationalTelemetryCsv.Header, "d"], Rows(T0.AddHours(13), 2, 1));
        // The file name holds the segment start in UTC with a Z suffix, the session as s1 and the
        // part as two digits.
        Assert.EndsWith("quavanor_weather_20260301_210000Z_s1_p01.csv", writer.PathFor(T0, 1, 1));
    }

    [Fact]
    public async Task Json_file_export_records_a_write_error_and_keeps_running()
    {
        var feed = new PublishingFeed();
        var blocked = Path.Combine(_directory, "blocked");
        // A directory sitting at the file's path makes every write fail.
        Directory.CreateDirectory(Path.Combine(blocked, "telemetry.json"));
        await using var export = new OperationalTelemetryFileExport(feed, new AtomicTelemetryFileWriter(Path.Combine(blocked, "telemetry.json")));

        feed.Publish(Document(sequence: 1));
        // The error is recorded in Status, while the export stays enabled and no sequence counts
        // as written.
        await WaitUntilAsync(() => export.Status.Error is not null);

        Assert.Null(export.Status.LastSuccessfulSequence);
        Assert.True(export.Status.Enabled);
    }

    private sealed class MemorySettingsStore : IOperationalTelemetryExportSettingsStore
    {
        public OperationalTelemetryExportSettings? Saved { get; private set; }

        /// <summary>
        /// Loading before anything was saved throws IOException.
        /// </summary>
        public Task<OperationalTelemetryExportSettings> LoadAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(Saved ?? throw new IOException("nothing saved"));

        public Task SaveAsync(OperationalTelemetryExportSettings settings, CancellationToken cancellationToken = default)
        {
            Saved = settings;
            return Task.CompletedTask;
        }
    }
}
