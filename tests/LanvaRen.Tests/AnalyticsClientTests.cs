using System.Net;
using Alvonix.Analytics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace LanvaRen.Tests;

public class AnalyticsClientTests
{
    private readonly RecordingHandler _handler = new();
    private readonly RecordingLogger _logger = new();
    private readonly ScreenSize _screen = new() { Width = 1920, Height = 1080 };

    private AnalyticsClient CreateClient() => new(new HandlerFactory(_handler), "project-1", "LanvaRen", _logger);

    [Fact]
    public async Task ReportsPostCamelCasedJsonWithSharedFields()
    {
        var client = CreateClient();

        await client.VisitRoute("/devices", _screen);
        await client.SendEvent("/settings", "close-to-tray-changed", _screen, new { Enabled = true });
        await client.SendProperty("/", _screen, new { StartMinimized = false });

        Assert.Equal(
            ["https://services.telemetry.example/data/add/route", "https://services.telemetry.example/data/add/event", "https://services.telemetry.example/data/add/property"],
            _handler.Requests.Select(r => r.Uri));
        Assert.All(_handler.Requests, r =>
        {
            Assert.Equal(HttpMethod.Post, r.Method);
            Assert.Equal("user", r.Body["type"]);
            Assert.Equal("project-1", r.Body["projectId"]);
            Assert.Equal("LanvaRen", r.Body["appName"]);
            Assert.False(string.IsNullOrEmpty((string?)r.Body["deviceId"]));
            Assert.False(string.IsNullOrEmpty((string?)r.Body["deviceOs"]));
            Assert.Equal(1920, r.Body["screenSize"]!["width"]);
            Assert.Equal(1080, r.Body["screenSize"]!["height"]);
        });
        Assert.Equal("/devices", _handler.Requests[0].Body["routePath"]);
        Assert.Null(_handler.Requests[0].Body["data"]);
        Assert.Equal("close-to-tray-changed", _handler.Requests[1].Body["eventName"]);
        Assert.Equal(true, _handler.Requests[1].Body["data"]!["enabled"]);
        Assert.Equal(false, _handler.Requests[2].Body["data"]!["startMinimized"]);
    }

    [Fact]
    public async Task FailedSendIsLoggedAndSwallowed()
    {
        _handler.Fail = true;

        await CreateClient().SendEvent("/", "application-started", _screen);

        Assert.Contains(_logger.Errors, e => e is HttpRequestException);
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public bool Fail { get; set; }
        public List<(HttpMethod Method, string Uri, JObject Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (Fail)
                throw new HttpRequestException("unreachable");
            Requests.Add((request.Method, request.RequestUri!.ToString(), JObject.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    private sealed class HandlerFactory(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, false);
    }

    private sealed class RecordingLogger : ILogger<AnalyticsClient>
    {
        public List<Exception?> Errors { get; } = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (logLevel == LogLevel.Error)
                Errors.Add(exception);
        }
    }
}
