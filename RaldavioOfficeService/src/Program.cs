namespace Raldavio.Office.Service;

using System.Globalization;

// The service executable's start: with no command it is the service host; otherwise it runs the
// command named and exits with that method's result.
internal static class Program
{
    private const string Usage =
        "usage: RaldavioOfficeStagingService.exe [update [--feed URL] [--dry-run] [--now]"
        + " | apply --parent PID --version V --sha256 H --size N [--manual]"
        + " | recover|retry-rollback SID SESSION VERSION SHA256 SIZE PREVIOUS_VERSION PREVIOUS_SHA256 PREVIOUS_SIZE JOB_ID UPTIME_MS"
        + " | register-task | grant-start-rights | start-services | restart-services | remove-system | purge-data]";

    private static int Main(string[] args)
    {
        Func<int>? command;

        try
        {
            command = Parse(args);
        }
        catch (Exception error) when (error is FormatException or OverflowException or IndexOutOfRangeException)
        {
            command = null;
        }

        if (command == null)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        return command();
    }

    // The command that the arguments name, or null when they name none.
    private static Func<int>? Parse(string[] args)
    {
        if (args.Length == 0)
        {
            return Host;
        }

        var rest = args[1..];

        return args[0] switch
        {
            "update" => Update(rest),
            "apply" => Apply(rest),
            "recover" or "retry-rollback" => Recover(args[0], rest),
            _ when rest.Length > 0 => null,
            "register-task" => Updater.RegisterTask,
            "grant-start-rights" => () =>
            {
                ServiceStartRights.Ensure(Console.Error.WriteLine);
                return 0;
            },
            "start-services" => ServiceStartRights.StartServices,
            "restart-services" => ServiceStartRights.RestartServices,
            "remove-system" => Uninstall.RemoveSystem,
            "purge-data" => Uninstall.PurgeData,
            _ => null,
        };
    }

    // The service host: opens the vault, locks its folder to the office service, and keeps the
    // database service running until standard input closes.
    private static int Host()
    {
        var runtimeDir = OfficePaths.Resolve().RuntimeDir;

        SecretVault.PlaceNotice(runtimeDir);

        try
        {
            var (_, notes) = SecretVault.Open(runtimeDir);

            foreach (var note in notes)
            {
                Console.Error.WriteLine(note);
            }
        }
        catch (Exception error)
        {
            Console.WriteLine(SupervisorHostLine.VaultFailed(error));
            return 1;
        }

        try
        {
            var sid = SecretVault.ServiceSid(OfficeBuildProfile.OfficeServiceName)
                ?? throw new InvalidOperationException("the office service has no SID");

            if (!SecretVault.IsLocked(runtimeDir, sid))
            {
                SecretVault.Lock(runtimeDir, sid, true);
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("vault lock: " + error.Message);
        }

        using var keeper = new DatabaseKeeper();

        keeper.Start();
        Console.In.ReadToEnd();

        return 0;
    }

    private static Func<int> Update(string[] args)
    {
        string? feed = null;
        var dryRun = false;
        var now = false;

        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--feed":
                    feed = args[++index];
                    break;
                case "--dry-run":
                    dryRun = true;
                    break;
                case "--now":
                    now = true;
                    break;
                default:
                    throw new FormatException(args[index]);
            }
        }

        return () => Updater.Run(feed, dryRun, now);
    }

    private static Func<int> Apply(string[] args)
    {
        int? parent = null;
        string? version = null;
        string? sha256 = null;
        long? size = null;
        var manual = false;

        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--parent":
                    parent = int.Parse(args[++index], CultureInfo.InvariantCulture);
                    break;
                case "--version":
                    version = args[++index];
                    break;
                case "--sha256":
                    sha256 = args[++index];
                    break;
                case "--size":
                    size = long.Parse(args[++index], CultureInfo.InvariantCulture);
                    break;
                case "--manual":
                    manual = true;
                    break;
                default:
                    throw new FormatException(args[index]);
            }
        }

        if (parent == null || version == null || sha256 == null || size == null)
        {
            throw new FormatException("apply needs --parent, --version, --sha256 and --size");
        }

        return () => Updater.Apply(parent.Value, version, sha256, size.Value, manual);
    }

    private static Func<int> Recover(string command, string[] args)
    {
        if (args.Length != 10)
        {
            throw new FormatException(command + " takes ten arguments");
        }

        var sessionId = int.Parse(args[1], CultureInfo.InvariantCulture);
        var size = long.Parse(args[4], CultureInfo.InvariantCulture);
        var previousSize = long.Parse(args[7], CultureInfo.InvariantCulture);
        var uptimeAtPrepareMs = long.Parse(args[9], CultureInfo.InvariantCulture);

        return command == "recover"
            ? () => Updater.ResumeBackgroundRecovery(args[0], sessionId, args[2], args[3], size, args[5], args[6], previousSize, args[8], uptimeAtPrepareMs)
            : () => Updater.RetryBackgroundRollback(args[0], sessionId, args[2], args[3], size, args[5], args[6], previousSize, args[8], uptimeAtPrepareMs);
    }
}
