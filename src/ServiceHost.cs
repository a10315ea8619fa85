/*
 * Runs the agent as a Windows service. RunAsync builds a generic host that registers under
 * ServiceName and a hosted background service, waits until the host stops, then returns 0. The
 * background service calls AgentLoop.RunAsync repeatedly, logs crashes, and restarts after five
 * seconds until stop is requested.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quavimex.Agent.Broker;

namespace Quavimex.Agent;

/// <summary>
/// Hospeda o agent como Serviço do Windows.
/// </summary>
public static class ServiceHost
{
    /// <summary>
    /// Also the SCM name that the installer's sc.exe commands target.
    /// </summary>
    public const string ServiceName = "QuavimexAgent";

    public static async Task<int> RunAsync()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceName);
        builder.Services.AddHostedService<AgentBackgroundService>();

        await builder.Build().RunAsync();
        return 0;
    }

    private sealed class AgentBackgroundService : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Log.Info("serviço QuavimexAgent iniciado");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await AgentLoop.RunAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Cancellation seen during shutdown ends the loop instead of being logged as a
                    // crash.
                    break;
                }
                catch (Exception e)
                {
                    // Other exceptions fall through to the delay below, so a crash and a normal
                    // return both restart the loop.
                    Log.Error($"laço do agent caiu: {e.Message}; religando em 5s");
                }

                // O laço nunca deveria encerrar em silêncio. Se sobrou aqui sem cancelamento, religa.
                if (!stoppingToken.IsCancellationRequested)
                {
                    Log.Warn("laço do agent saiu inesperadamente; religando em 5s");
                    try
                    {
                        // The wait observes the token, so a stop request ends the service at once
                        // instead of after five seconds.
                        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }
    }
}
