using System.Diagnostics;
using Xunit;

namespace Raldavio.Office.Service.Tests;

// An install root laid out in a temporary folder (bin/ with the service and the client, updates/,
// data/ as the DataRoot) beside a stand-in machine of its own, and the service run from it as a
// process on the stand-ins in stubs/bin. Disposing stops the services it started, ends every process
// that runs from the root (the recovery tasks' and the clients' that the stand-ins started) and removes both.
public sealed class InstallRoot : IDisposable
{
    internal const string OfficeKey = @"SOFTWARE\Raldavio Office Staging";
    internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    private static readonly string Stubs = FindStubs();
    private readonly string _folder = Directory.CreateTempSubdirectory("raldavio-job-").FullName;
    private readonly List<Process> _started = [];

    public InstallRoot()
    {
        Directory.CreateDirectory(Key(ServicesKey));
        Directory.CreateDirectory(Key(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"));
        Directory.CreateDirectory(this["updates"]);
        Directory.CreateDirectory(this["data/runtime"]);
        Directory.CreateDirectory(this["bin"]);
        foreach (var part in new[] { ".exe", ".dll", ".deps.json", ".runtimeconfig.json" })
        {
            var name = "RaldavioOfficeStagingService" + part;
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), this["bin/" + name]);
        }
        foreach (var file in Directory.GetFiles(Path.Combine(Stubs, "bin", "client")))
        {
            File.Copy(file, this["bin/" + Path.GetFileName(file)]);
        }
        SetValue(OfficeKey, "DataRoot", this["data"]);
    }

    public string Root => Path.Combine(_folder, "root");

    public string Machine => Path.Combine(_folder, "machine");

    public string Outside => Path.Combine(_folder, "outside");

    public string this[string relative] => Path.Combine(Root, relative);

    internal static string StandIn(string relative) => Path.Combine(Stubs, relative);

    public string Key(string key) => Path.Combine(Machine, "registry", "HKLM", key.Replace('\\', '/'));

    public void SetValue(string key, string name, string value)
    {
        Directory.CreateDirectory(Key(key));
        File.WriteAllText(Path.Combine(Key(key), name), value);
    }

    public string? Value(string key, string name)
    {
        var path = Path.Combine(Key(key), name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    // Starts the service from FOLDER (bin or updater) with its standard streams piped.
    public Process Start(string folder, params string[] args)
    {
        return Exec(this[folder + "/RaldavioOfficeStagingService.exe"], args);
    }

    // Runs the service from FOLDER with standard input closed, and waits for its exit.
    public (int Code, string Output, string Error) Run(string folder, params string[] args)
    {
        return Finish(Start(folder, args));
    }

    // Runs a stand-in tool of stubs/bin on this machine.
    public (int Code, string Output, string Error) Tool(string name, params string[] args)
    {
        return Finish(Exec(StandIn("bin/" + name), args));
    }

    private static (int, string, string) Finish(Process process)
    {
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(TimeSpan.FromMinutes(2)), "did not finish");
        return (process.ExitCode, output.Result, error.Result);
    }

    // Starts FILE (a path, or a name on PATH) on this machine with its standard streams piped.
    public Process Exec(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        var bin = StandIn("bin");
        start.Environment["RALDAVIO_STAND_IN"] = Machine;
        start.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        var libraries = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
        start.Environment["LD_LIBRARY_PATH"] = string.IsNullOrEmpty(libraries) ? bin : bin + ":" + libraries;
        var process = Process.Start(start)!;
        _started.Add(process);
        return process;
    }

    public void Dispose()
    {
        var runs = Path.Combine(Machine, "services");
        if (Directory.Exists(runs))
        {
            foreach (var pid in Directory.GetFiles(runs, "*.pid"))
            {
                Tool("sc.exe", "stop", Path.GetFileNameWithoutExtension(pid));
            }
        }
        foreach (var process in _started)
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            process.Dispose();
        }
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.MainModule?.FileName.StartsWith(Root + "/", StringComparison.Ordinal) == true)
                    {
                        process.Kill(true);
                        process.WaitForExit();
                    }
                }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // It has exited, or its image cannot be read.
                }
            }
        }
        Directory.Delete(_folder, true);
    }

    private static string FindStubs()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "bin", "sc.exe")))
            {
                return Path.Combine(folder.FullName, "stubs");
            }
        }
        throw new DirectoryNotFoundException("stubs/bin not found: run stubs/build");
    }
}
