using System.Net;
using System.Net.Sockets;
using System.Text;
using Quavimex.Agent.Broker;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quavimex.Agent.Tests;

/// <summary>Each test starts on an empty data folder and leaves it as it found it.</summary>
public abstract class DataFolderTest : IDisposable
{
    private readonly Dictionary<string, byte[]>? _saved;

    protected DataFolderTest()
    {
        if (Directory.Exists(AgentConfig.DataDir))
        {
            _saved = Directory.GetFiles(AgentConfig.DataDir).ToDictionary(f => f, File.ReadAllBytes);
            Directory.Delete(AgentConfig.DataDir, recursive: true);
        }
        Directory.CreateDirectory(AgentConfig.DataDir);
    }

    protected static string DataFile(string name) => Path.Combine(AgentConfig.DataDir, name);

    public void Dispose()
    {
        Directory.Delete(AgentConfig.DataDir, recursive: true);
        if (_saved is null)
            return;
        Directory.CreateDirectory(AgentConfig.DataDir);
        foreach (var (file, bytes) in _saved)
            File.WriteAllBytes(file, bytes);
    }
}

/// <summary>Loopback HTTP server: answers each request with the handler's (status, json) and keeps what it got.</summary>
public sealed class FakeHttp : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public List<(string Path, string Body, string? Auth)> Requests { get; } = new();

    public FakeHttp(Func<string, string, (int Status, string Json)> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await _listener.GetContextAsync();
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var path = ctx.Request.Url!.AbsolutePath;
                (int Status, string Json) answer;
                lock (Requests)
                {
                    Requests.Add((path, body, ctx.Request.Headers["Authorization"]));
                    answer = handler(path, body);
                }
                ctx.Response.StatusCode = answer.Status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.Json));
                ctx.Response.Close();
            }
        });
    }

    public List<(string Path, string Body, string? Auth)> Got(string path)
    {
        lock (Requests)
            return Requests.Where(r => r.Path == path).ToList();
    }

    public void Dispose() => _listener.Close();
}
