using Quavimex.Agent.Broker;

namespace Quavimex.Agent;

/// <summary>
/// Log do agent: uma linha com data, hora e nível, no console e no agent.log da pasta de dados.
/// </summary>
public static class Log
{
    private static readonly string LogFile = Path.Combine(AgentConfig.DataDir, "agent.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("AVISO", message);

    public static void Error(string message) => Write("ERRO", message);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        Console.WriteLine(line);
        Directory.CreateDirectory(AgentConfig.DataDir);
        File.AppendAllText(LogFile, line + Environment.NewLine);
    }
}
