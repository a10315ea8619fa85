/*
 * Runs the agent's command-line entry point in-process with sample arguments, then checks the exit
 * code, the text written to standard error and the files left in the test data folder. Every test
 * goes through Run, which captures error output for the span of one call.
 */
using Quavimex.Agent.Broker;

namespace Quavimex.Agent.Tests;

public class ProgramTests : DataFolderTest
{
    private static async Task<(int Code, string Error)> Run(params string[] args)
    {
        var error = new StringWriter();
        var old = Console.Error;
        Console.SetError(error);
        // Console.Error is process-wide, so the finally puts the previous writer back even when
        // Main throws.
        try { return (await Program.Main(args), error.ToString()); }
        finally { Console.SetError(old); }
    }

    [Fact]
    public async Task Install_without_key_says_so_and_leaves_no_agent_json()
    {
        var (code, error) = await Run("install", "--broker", "http://127.0.0.1:5080");

        Assert.Equal(1, code);
        Assert.Contains("--key", error);
        Assert.False(File.Exists(DataFile("agent.json")));
    }

    [Theory]
    [InlineData("bogus")]
    [InlineData("configure-sunshine", "--user", "u")]
    public async Task Unknown_or_incomplete_command_prints_usage(params string[] args)
    {
        var (code, error) = await Run(args);

        Assert.Equal(1, code);
        Assert.StartsWith("uso: quavimex-agent", error);
    }

    [Fact]
    public async Task Configure_sunshine_stores_both_credentials()
    {
        var (code, _) = await Run("configure-sunshine", "--user", "u", "--pass", "p");

        var cfg = AgentConfig.Load();
        Assert.Equal(0, code);
        Assert.Equal(("u", "p"), (cfg.SunshineUser, cfg.SunshinePassword));
    }

    [Fact]
    public async Task A_failing_command_prints_its_message_and_exits_1()
    {
        var (code, error) = await Run("prepare", "bogus");

        Assert.Equal(1, code);
        Assert.Contains("logoff|disconnect|reboot", error);
    }
}
