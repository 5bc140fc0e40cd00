/*
 * Gathers the fixed strings for the staging profile: product and installer naming, a registry key
 * path, two service names, an update task name, an update feed address and a release public key.
 */
namespace Raldavio.Office.Service;

internal static class OfficeBuildProfile
{
    internal const string Profile = "staging";
    internal const string ProductId = "raldavio-office-staging";
    internal const string InstallerPrefix = "RaldavioOfficeStaging";
    /// <summary>
    /// Verbatim string, so each backslash stays literal as a path separator.
    /// </summary>
    internal const string RegistryKey = @"SOFTWARE\Raldavio Office Staging";
    internal const string OfficeServiceName = "RaldavioOffice-Staging";
    internal const string DbServiceName = "RaldavioOfficeDB-Staging";
    internal const string UpdateTaskName = @"Raldavio Office Staging\Update";
    internal const string UpdateFeed = "https://office-stage.example/api/hub/v1/releases/staging.json";
    internal const string ReleasePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFzjDUorm75W+Wu/4glzT6hElDE0aoiC1pqK9ECb5d864xr+PF9tW5olEgXUxjbDc+DsJTtOyr/dk9GocuHVvZw==";
}
