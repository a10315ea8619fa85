// Stand-in for the Quavimex broker, the server that commands the lent machines; it is not rebuilt.
// It takes the agent's heartbeats on http://127.0.0.1:5080 and hands out the sessions queued by hand.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Quavimex.Stubs;

public static class BrokerStub
{
    public record SessionRequest(string Transition, string Pin, string Client);

    public static WebApplication Build(string key)
    {
        var app = WebApplication.Create();
        app.Urls.Add("http://127.0.0.1:5080");

        JsonElement? last = null;
        var orders = new ConcurrentQueue<object>();

        app.MapPost("/agent/heartbeat", (HttpRequest req, JsonElement report) =>
        {
            if (req.Headers.Authorization != "Bearer " + key)
                return Results.Unauthorized();
            last = report;
            return Results.Json(orders.TryDequeue(out var order) ? order : new { });
        });
        app.MapPost("/sessions", (SessionRequest s) =>
        {
            orders.Enqueue(new { action = "start", transition = s.Transition, pin = s.Pin, client = s.Client });
            return Results.Accepted();
        });
        app.MapPost("/sessions/end", () =>
        {
            orders.Enqueue(new { action = "end" });
            return Results.Accepted();
        });
        app.MapGet("/agent", () => last is { } report ? Results.Json(report) : Results.NotFound());
        return app;
    }
}
