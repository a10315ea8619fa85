using System.Text.Json;
using Quavimex.Agent.Broker;

namespace Quavimex.Agent.Tests;

public class BrokerTests : DataFolderTest
{
    private const long PermAll = 0x071F_1F00L;

    private static string Clients(params (string Uuid, long Perm)[] clients) => JsonSerializer.Serialize(new
    {
        named_certs = clients.Select(c => new { uuid = c.Uuid, name = "Renter phone", perm = c.Perm }),
    });

    private static AgentConfig Config(string broker, string sunshine) => new()
    {
        ApiKey = "K",
        BrokerUrl = broker,
        Available = true,
        SunshineUser = "u",
        SunshinePassword = "p",
        SunshineApi = sunshine,
    };

    [Fact]
    public async Task Heartbeat_reports_key_optin_and_state_and_a_start_order_pairs_its_pin()
    {
        var orders = new Queue<string>(new[] { """{"action":"start","transition":"logoff","pin":"4321","client":"Renter phone"}""" });
        using var broker = new FakeHttp((_, _) => (200, orders.Count > 0 ? orders.Dequeue() : "{}"));
        using var sunshine = new FakeHttp((path, _) =>
            (200, path == "/api/clients/list" ? Clients(("a", PermAll)) : """{"status":true}"""));
        Config(broker.Url, sunshine.Url).Save();

        // Pairing done, the switch to the renter fails here: the Windows host is not on this machine.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await Assert.ThrowsAnyAsync<PlatformNotSupportedException>(() => AgentLoop.RunAsync(timeout.Token));

        var beat = broker.Got("/agent/heartbeat")[0];
        using var report = JsonDocument.Parse(beat.Body);
        Assert.Equal("Bearer K", beat.Auth);
        Assert.True(report.RootElement.GetProperty("available").GetBoolean());
        Assert.Equal("Owner", report.RootElement.GetProperty("state").GetString());
        Assert.Contains("\"4321\"", Assert.Single(sunshine.Got("/api/pin")).Body);
    }

    [Fact]
    public async Task An_end_order_hands_the_machine_back_to_the_owner()
    {
        new AgentState { State = MachineState.Available, Transition = "logoff", EphemeralUser = "qvx-renter" }.Save();
        using var broker = new FakeHttp((_, _) => (200, """{"action":"end"}"""));
        Config(broker.Url, broker.Url).Save();

        // The owner-side logoff fails here once the teardown is done.
        await Assert.ThrowsAnyAsync<DllNotFoundException>(() => AgentLoop.RunAsync(CancellationToken.None));

        Assert.Equal(MachineState.Owner, AgentState.Load().State);
    }

    [Fact]
    public async Task SubmitPin_retries_while_refused_then_grants_full_permission_where_missing()
    {
        var refusals = 2;
        var lists = 0;
        using var sunshine = new FakeHttp((path, _) => path switch
        {
            "/api/pin" => (200, $$"""{"status":{{(refusals-- > 0 ? "false" : "true")}}}"""),
            // The new client is listed only from the second read on, after an older, full one.
            "/api/clients/list" => (200, lists++ == 0 ? Clients(("full", PermAll)) : Clients(("new", 0), ("full", PermAll))),
            _ => (200, """{"status":true}"""),
        });

        await SunshinePairing.SubmitPinAsync(Config("", sunshine.Url), "4321", "Renter phone", CancellationToken.None);

        Assert.Equal(3, sunshine.Got("/api/pin").Count);
        using var update = JsonDocument.Parse(Assert.Single(sunshine.Got("/api/clients/update")).Body);
        Assert.Equal("new", update.RootElement.GetProperty("uuid").GetString());
        Assert.Equal(PermAll, update.RootElement.GetProperty("perm").GetInt64());
    }

    [Fact]
    public async Task SubmitPin_without_credentials_sends_nothing()
    {
        using var sunshine = new FakeHttp((_, _) => (200, """{"status":true}"""));
        var cfg = Config("", sunshine.Url);
        cfg.SunshinePassword = null;

        await SunshinePairing.SubmitPinAsync(cfg, "4321", "Renter phone", CancellationToken.None);

        Assert.Empty(sunshine.Requests);
    }
}
