/*
 * Holds the staging release public key and update feed as constants, with the same values as the
 * build profile's.
 */
namespace Raldavio.Office.Service;

internal static class OfficeStagingTrust
{
    internal const string ReleasePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFzjDUorm75W+Wu/4glzT6hElDE0aoiC1pqK9ECb5d864xr+PF9tW5olEgXUxjbDc+DsJTtOyr/dk9GocuHVvZw==";
    internal const string UpdateFeed = "https://office-stage.example/api/hub/v1/releases/staging.json";
}
