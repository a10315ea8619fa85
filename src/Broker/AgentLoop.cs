using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Quavimex.Agent.Broker;

/// <summary>
/// Laço do serviço: a cada 5 s reporta ao broker (disponibilidade, estado e endereço) e cumpre a
/// ordem que vier na resposta: iniciar a sessão de um locatário ou encerrá-la.
/// </summary>
public static class AgentLoop
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    /// <summary>Grava o opt-in de disponibilidade no agent.json.</summary>
    public static void SetAvailable(bool available)
    {
        var cfg = AgentConfig.Load();
        cfg.Available = available;
        cfg.Save();
        Log.Info(available ? "máquina marcada como disponível" : "máquina marcada como indisponível");
    }

    /// <summary>Heartbeat até o cancelamento; uma falha sobe para o ServiceHost, que religa o laço.</summary>
    public static async Task RunAsync(CancellationToken ct)
    {
        using var http = new HttpClient();
        while (true)
        {
            var cfg = AgentConfig.Load();
            if (!cfg.IsConfigured)
                throw new InvalidOperationException("agent sem chave ou broker; rode: quavimex-agent install --key <k>");

            using var request = new HttpRequestMessage(HttpMethod.Post, cfg.BrokerUrl!.TrimEnd('/') + "/agent/heartbeat")
            {
                Content = JsonContent.Create(new
                {
                    available = cfg.Available,
                    state = AgentState.Load().State.ToString(),
                    address = Address(cfg.PreferInterface),
                }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cfg.ApiKey);
            using var response = await http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var order = await response.Content.ReadFromJsonAsync<Order>(ct);

            switch (order?.Action)
            {
                case "start":
                    Log.Info($"broker pediu sessão '{order.Transition}' para '{order.Client}'");
                    SunshineControl.EnsureRunning();
                    await SunshinePairing.SubmitPinAsync(cfg, order.Pin ?? "", order.Client ?? "", ct);
                    Session.Prepare(order.Transition ?? "");
                    break;
                case "end":
                    Log.Info("broker encerrou a sessão");
                    Session.RestoreAndSwitch(AgentState.Load().Transition ?? "");
                    break;
            }

            await Task.Delay(Interval, ct);
        }
    }

    /// <summary>
    /// IPv4 da primeira interface ativa (não loopback) cujo nome ou descrição contém a preferida;
    /// sem preferência ou sem nenhuma que case, a de qualquer interface ativa.
    /// </summary>
    private static string? Address(string? preferInterface)
    {
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => (n.Name, n.Description, Ip: n.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address))
            .Where(c => c.Ip is not null)
            .ToList();
        var preferred = string.IsNullOrWhiteSpace(preferInterface)
            ? candidates
            : candidates.Where(c => c.Name.Contains(preferInterface, StringComparison.OrdinalIgnoreCase)
                                 || c.Description.Contains(preferInterface, StringComparison.OrdinalIgnoreCase)).ToList();
        return (preferred.Count > 0 ? preferred : candidates).FirstOrDefault().Ip?.ToString();
    }

    private sealed record Order(string? Action, string? Transition, string? Pin, string? Client);
}
