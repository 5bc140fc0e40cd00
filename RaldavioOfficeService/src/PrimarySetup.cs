namespace Raldavio.Office.Service;

// What the primary computer tends for its own database.
internal static class PrimarySetup
{
    // Makes sure the database's log rotates, then removes its old logs.
    internal static void TendDatabaseLog(OfficePaths paths)
    {
        DatabaseLogRotation.Ensure(paths.DatabaseDir);
        DatabaseLogCleanup.Run(paths.DatabaseDir);
    }
}
