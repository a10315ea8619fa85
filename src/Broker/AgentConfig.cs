using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavimex.Agent.Broker;

/// <summary>
/// Configuração do agent (agent.json na pasta de dados): chave e endereço do broker, interface
/// preferida, credenciais e endereço da API do Sunshine e o opt-in de disponibilidade.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>Pasta de dados do agent: C:\ProgramData\Quavimex no Windows.</summary>
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quavimex");

    public static readonly string FilePath = Path.Combine(DataDir, "agent.json");

    public string? ApiKey { get; set; }
    public string? BrokerUrl { get; set; }
    public string? PreferInterface { get; set; }
    public string? SunshineUser { get; set; }
    public string? SunshinePassword { get; set; }
    public string SunshineApi { get; set; } = "https://localhost:47990";
    public bool Available { get; set; }

    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(BrokerUrl);

    /// <summary>Lê o agent.json; sem o arquivo, os padrões.</summary>
    public static AgentConfig Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
