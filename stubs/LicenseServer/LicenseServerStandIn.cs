// Stand-in for the outside licensing server, which is not available here. It ALWAYS REFUSES:
// it activates, confirms (checks in) and releases no licence and signs nothing, because it holds
// no signing key. It reads each request as the real server would (the licence key and hardware
// id the program sends) and answers with a refusal that names the key it refused, so a test can
// see the program show a server's refusal. Only the reachability probe (/api/health) is answered
// with success. It listens on 127.0.0.1 only and is started by the tests.
using System.Text.Json.Nodes;

namespace DataRecoveryPro.Stubs.LicenseServer;

/// <summary>The licensing server's stand-in: reachable, and refusing every licence.</summary>
public sealed class LicenseServerStandIn : LoopbackHttpServer
{
    /// <summary>The licensing calls the program makes; each is refused.</summary>
    private static readonly string[] LicensingPaths =
    [
        "/api/licensing/activate",
        "/api/licensing/validate",
        "/api/licensing/deactivate",
    ];

    protected override (int Status, JsonNode Body) Handle(StandInRequest request)
    {
        if (request.Method == "GET" && request.Path == "/api/health")
            return (200, new JsonObject { ["status"] = "ok" });

        if (request.Method != "POST" || !LicensingPaths.Contains(request.Path))
            return (404, new JsonObject { ["detail"] = "Not found." });

        var key = request.Json?["license_key"]?.ToString() ?? "";
        var hardware = request.Json?["hardware_id"]?.ToString() ?? "";
        if (key.Trim().Length == 0 || hardware.Trim().Length == 0)
            return (400, new JsonObject { ["detail"] = "license_key and hardware_id are required." });

        return (403, new JsonObject
        {
            ["detail"] = $"The licence key ending {Tail(key)} is not accepted: this stand-in licensing server grants no licences.",
        });
    }

    private static string Tail(string key)
    {
        var k = key.Trim();
        return k.Length <= 4 ? k : k[^4..];
    }
}
