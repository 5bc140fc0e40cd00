namespace Raldavio.Office.Service;

using System.Text.Json.Nodes;

// One-line JSON messages the service host sends to its supervisor.
internal static class SupervisorHostLine
{
    internal static string VaultFailed(Exception error)
    {
        var code = error.Message switch
        {
            "vault-unavailable" => "vault-unavailable",
            "vault-missing" => "vault-missing",
            _ => "vault-failed",
        };

        return new JsonObject { ["v"] = 1, ["vaultFailed"] = code }.ToJsonString();
    }
}
