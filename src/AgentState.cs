using System.Text.Json;
using System.Text.Json.Serialization;
using Quavimex.Agent.Broker;

namespace Quavimex.Agent;

public enum MachineState { Owner, Preparing, Available, Reclaiming }

/// <summary>
/// Estado da máquina (state.json na pasta de dados): quem está com ela, a transição em uso, a conta
/// do locatário e o Winlogon do dono a devolver.
/// </summary>
public sealed class AgentState
{
    private static readonly string FilePath = Path.Combine(AgentConfig.DataDir, "state.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public MachineState State { get; set; } = MachineState.Owner;
    public string? Transition { get; set; }
    public string? EphemeralUser { get; set; }
    public string? EphemeralSid { get; set; }
    public string? OwnerDefaultUser { get; set; }
    public string? OwnerAutoAdminLogon { get; set; }

    /// <summary>Lê o state.json; sem o arquivo, a máquina está com o dono.</summary>
    public static AgentState Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AgentState>(File.ReadAllText(FilePath), Json) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(AgentConfig.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
