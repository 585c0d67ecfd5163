// Stand-in for the outside server's device-feedback endpoints, which are not available here.
// The real receiver takes a report only from a computer with an active licence, and judging a
// licence key is the licensing server's work; like that server's stand-in, this one can verify
// no key, so it REFUSES every upload that the program starts, naming the key it refused. A
// request without a licence key or machine id is turned away as the program would expect. It
// keeps the requests it was sent so a test can see what reached it. It listens on 127.0.0.1
// only and is started by the tests.
using System.Text.Json.Nodes;

namespace DataRecoveryPro.Stubs.LicenseServer;

/// <summary>The device-feedback receiver's stand-in: reachable, and refusing every licence.</summary>
public sealed class DeviceFeedbackServerStandIn : LoopbackHttpServer
{
    protected override (int Status, JsonNode Body) Handle(StandInRequest request)
    {
        if (request.Method != "POST" || request.Path.Trim('/') != "api/device-feedback/uploads")
            return (404, new JsonObject { ["detail"] = "Not found." });

        var licence = request.Json?["licenceKey"]?.ToString() ?? "";
        var machine = request.Json?["machineId"]?.ToString() ?? "";
        if (licence.Length == 0 || machine.Length == 0)
            return (401, new JsonObject { ["detail"] = "A licence key and machine id are required." });
        return (403, new JsonObject { ["detail"] = $"The licence key {licence} is not active." });
    }
}
