using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Quavimex.Agent.Broker;

namespace Quavimex.Agent;

/// <summary>
/// Completes Sunshine's PIN pairing for the renter's client through the host's HTTPS web API.
///
/// Logs in for a session cookie (the Basic auth header is sent as well) and keeps posting
/// /api/pin for a bounded window, since the client may not be waiting for the PIN yet.
/// POST /api/pin { pin, name } → { status: true|false }; status=false means no client is
/// waiting on that PIN yet, so retry.
/// </summary>
public static class SunshinePairing
{
    /// <summary>Submits the PIN, retrying until Sunshine accepts it or the window expires. Never throws.</summary>
    public static async Task SubmitPinAsync(AgentConfig config, string pin, string clientName, CancellationToken ct)
    {
        // Missing credentials log a warning and return without contacting the host.
        if (string.IsNullOrWhiteSpace(config.SunshineUser) || string.IsNullOrWhiteSpace(config.SunshinePassword))
        {
            Log.Warn("credenciais do Sunshine não configuradas; pareamento automático indisponível " +
                     "(rode: quavimex-agent configure-sunshine --user <u> --pass <p>)");
            return;
        }

        using var handler = new HttpClientHandler
        {
            // The host uses a self-signed cert; accept it only when the API is on this machine.
            ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
                errors == SslPolicyErrors.None || (request.RequestUri?.IsLoopback ?? false),
            // Keep the session cookie returned by /api/login.
            CookieContainer = new CookieContainer(),
            UseCookies = true,
        };
        using var http = new HttpClient(handler)
        {
            BaseAddress = new Uri(config.SunshineApi),
        };

        // Token is base64 of UTF-8 "user:pass". For example "a:b" becomes "YTpi".
        var credToken = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            config.SunshineUser + ":" + config.SunshinePassword));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credToken);
        // The login result is ignored. The Basic header stays on every request, so a failed login
        // does not stop the loop.
        await LoginAsync(http, config, ct);

        // How long the client has to pair.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(150);
        int attempt = 0;
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            attempt++;
            try
            {
                var resp = await http.PostAsJsonAsync("/api/pin", new { pin, name = clientName }, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                // Needs both an HTTP success and status true. A 200 with status false means no
                // client is waiting yet.
                if (resp.IsSuccessStatusCode && StatusIsTrue(body))
                {
                    Log.Info($"PIN de pareamento aceito pelo Sunshine (tentativa {attempt})");
                    // Give the freshly paired client full permissions.
                    await GrantAllClientsAsync(http, ct);
                    return;
                }
                // Only a 401 triggers a fresh login. Other failures just wait and retry.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Session may have expired: log in again before the next attempt.
                    await LoginAsync(http, config, ct);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                Log.Warn($"tentativa {attempt} de submeter PIN: {e.Message}");
            }

            try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
            catch (OperationCanceledException) { return; }
        }

        // Cancellation ends quietly, without the timeout error.
        if (ct.IsCancellationRequested)
            return;

        Log.Error("não consegui parear com o Sunshine dentro do tempo; o cliente pode não conseguir streamar");
    }

    /// <summary>
    /// POST /api/login with the admin creds to obtain a session cookie (CookieContainer keeps it
    /// on subsequent calls).
    /// </summary>
    private static async Task<bool> LoginAsync(HttpClient http, AgentConfig config, CancellationToken ct)
    {
        try
        {
            var r = await http.PostAsJsonAsync(
                "/api/login",
                new { username = config.SunshineUser, password = config.SunshinePassword },
                ct);
            if (r.IsSuccessStatusCode)
            {
                Log.Info("login na API do host OK (cookie de sessão — Apollo)");
                return true;
            }
            return false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            Log.Warn($"login na API do host falhou ({e.Message}); seguindo no Basic auth");
            return false;
        }
    }

    /// <summary>Permission mask treated as full access for a paired client.</summary>
    private const long PermAll = 0x071F_1F00L;

    /// <summary>
    /// Reads `clients/list` (named_certs[] = paired clients) and posts each client whose perm
    /// lacks any PermAll bit back with perm = PermAll. Retries a few times until one is granted,
    /// since the new client may not be listed yet right after the PIN is accepted. Gives up at once
    /// if the endpoint answers 404 or 405.
    /// </summary>
    private static async Task GrantAllClientsAsync(HttpClient http, CancellationToken ct)
    {
        // At most 6 passes, about 1.5 s apart.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                var resp = await http.GetAsync("/api/clients/list", ct);
                if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
                    break; // endpoint not available on this host — nothing to do
                // Continue skips the delay at the end of the loop, so this delay is the only wait
                // for the pass.
                if (!resp.IsSuccessStatusCode) { await Task.Delay(1500, ct); continue; }

                var body = await resp.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("named_certs", out var certs) ||
                    certs.ValueKind != JsonValueKind.Array || certs.GetArrayLength() == 0)
                {
                    await Task.Delay(1500, ct); continue; // PIN not landed yet
                }

                bool anyMissing = false, anyGranted = false;
                foreach (var cert in certs.EnumerateArray())
                {
                    var uuid = cert.TryGetProperty("uuid", out var u) ? u.GetString() : null;
                    var name = cert.TryGetProperty("name", out var n) ? n.GetString() : null;
                    // A missing or non-integer perm is treated as 0, so that client is updated.
                    var perm = cert.TryGetProperty("perm", out var p) && p.TryGetInt64(out var v) ? v : 0L;
                    if (string.IsNullOrEmpty(uuid) || (perm & PermAll) == PermAll)
                        continue;

                    var up = await http.PostAsJsonAsync("/api/clients/update",
                        new { uuid, name = name ?? "", perm = PermAll }, ct);
                    if (up.IsSuccessStatusCode)
                    {
                        anyGranted = true;
                        Log.Info($"Apollo: permissão total concedida ao device '{name}' ({uuid})");
                    }
                    else
                    {
                        anyMissing = true; // try again next pass
                        Log.Warn($"Apollo: /clients/update falhou para '{name}' (HTTP {(int)up.StatusCode})");
                    }
                }

                // Stops only when at least one client was granted and none failed. If every client
                // already had full access, polling continues, since the new client may not be
                // listed yet.
                if (anyGranted && !anyMissing) break; // the new client got full permission → done
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Log.Warn($"Apollo: concedendo permissões (volta {attempt + 1}): {e.Message}"); }

            try { await Task.Delay(1500, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static bool StatusIsTrue(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("status", out var s))
            {
                // Accepts a JSON true or the string "true" in any case.
                return s.ValueKind == JsonValueKind.True
                    || (s.ValueKind == JsonValueKind.String && string.Equals(s.GetString(), "true", StringComparison.OrdinalIgnoreCase));
            }
        }
        catch { /* fall through */ }

        // Tolerate an un-parseable body: look for the marker.
        return body.Replace(" ", "").Replace("\"", "").Contains("status:true", StringComparison.OrdinalIgnoreCase);
    }
}
