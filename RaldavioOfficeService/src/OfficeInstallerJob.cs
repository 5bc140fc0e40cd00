namespace Raldavio.Office.Service;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

// The named Windows job object that holds an update's installer and every process it starts, so the
// updater can wait for the whole installer tree and a later recovery can tell whether it still runs.
// Closing the handle kills nothing: the installer outlives a crashed apply.
internal sealed class OfficeInstallerJob : IDisposable
{
    private const int ErrorAlreadyExists = 183;
    private const uint JobObjectAssignProcess = 0x0001;
    private const uint JobObjectQuery = 0x0004;
    private const uint ProcessSetQuotaAndTerminate = 0x0101;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int JobObjectBasicAccountingInformation = 1;

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private nint _handle;

    [StructLayout(LayoutKind.Sequential)]
    private struct BasicAccountingInformation
    {
        public long TotalUserTime;
        public long TotalKernelTime;
        public long ThisPeriodTotalUserTime;
        public long ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount;
        public uint TotalProcesses;
        public uint ActiveProcesses;
        public uint TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateJobObjectW(nint attributes, string name);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenJobObjectW(uint access, bool inherit, string name);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool AssignProcessToJobObject(nint job, nint process);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool IsProcessInJob(nint process, nint job, out bool result);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryInformationJobObject(nint job, int infoClass, out BasicAccountingInformation info, uint length, out uint returnLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CloseHandle(nint handle);

    private OfficeInstallerJob(nint handle)
    {
        _handle = handle;
    }

    private static string JobName(string profile, string jobId)
    {
        return $@"Global\RaldavioOffice-{profile}-installer-{jobId}";
    }

    // A new job under this name; a name that already exists is not fresh.
    public static OfficeInstallerJob CreateFresh(string profile, string jobId)
    {
        var handle = CreateJobObjectW(0, JobName(profile, jobId));
        var error = Marshal.GetLastPInvokeError();

        if (handle == 0)
        {
            throw new Win32Exception(error);
        }

        if (error == ErrorAlreadyExists)
        {
            CloseHandle(handle);
            throw new InvalidOperationException("installer job already exists");
        }

        return new OfficeInstallerJob(handle);
    }

    public static OfficeInstallerJob? OpenVerified(string profile, string jobId)
    {
        var handle = OpenJobObjectW(JobObjectAssignProcess | JobObjectQuery, false, JobName(profile, jobId));

        return handle == 0 ? null : new OfficeInstallerJob(handle);
    }

    // Starts the installer in the job, then waits within timeout for it to exit and for the job to empty.
    // A process that could not be assigned (it may already be gone) is still waited for.
    public bool StartInstaller(string file, IEnumerable<string> args, string workingDirectory, TimeSpan timeout, out int exitCode, out bool treeStillActive)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
        };

        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        var clock = Stopwatch.StartNew();

        using var process = Process.Start(info) ?? throw new InvalidOperationException("installer did not start");

        var processHandle = OpenProcess(ProcessSetQuotaAndTerminate, false, (uint)process.Id);

        if (processHandle != 0)
        {
            AssignProcessToJobObject(_handle, processHandle);
            CloseHandle(processHandle);
        }

        while ((!IsEmpty() || !process.HasExited) && clock.Elapsed < timeout)
        {
            Thread.Sleep(PollInterval);
        }

        treeStillActive = !IsEmpty();

        if (!process.HasExited)
        {
            exitCode = -1;
            return false;
        }

        exitCode = process.ExitCode;
        return !treeStillActive;
    }

    public bool IsEmpty()
    {
        return QueryInformationJobObject(_handle, JobObjectBasicAccountingInformation, out var accounting, (uint)Marshal.SizeOf<BasicAccountingInformation>(), out _)
            && accounting.ActiveProcesses == 0;
    }

    public bool CanResumeBackground()
    {
        return IsEmpty();
    }

    // True when an installer runs from <installRoot>\updates outside the job, or when a process named like
    // an installer has an image that cannot be read (it cannot be ruled out).
    public static bool HasUntrackedInstallerProcess(string installRoot, string profile, OfficeInstallerJob job)
    {
        var prefix = Path.GetFileNameWithoutExtension(OfficeVersionLayout.ClientExecutable(profile)) + "-Setup-";
        var updatesDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(installRoot, "updates")));

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string? image;

                try
                {
                    image = process.MainModule?.FileName;
                }
                catch
                {
                    image = null;
                }

                try
                {
                    if (image is null)
                    {
                        if (process.ProcessName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        continue;
                    }

                    if (!string.Equals(Path.GetDirectoryName(image), updatesDir, StringComparison.OrdinalIgnoreCase)
                        || !Path.GetFileName(image).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!job.Holds(process))
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process has exited.
                }
            }
        }

        return false;
    }

    // Whether the job holds the process; a process that cannot be checked counts as not held.
    private bool Holds(Process process)
    {
        var processHandle = OpenProcess(ProcessQueryLimitedInformation, false, (uint)process.Id);

        if (processHandle == 0)
        {
            return false;
        }

        try
        {
            return IsProcessInJob(processHandle, _handle, out var inJob) && inJob;
        }
        finally
        {
            CloseHandle(processHandle);
        }
    }

    public void Dispose()
    {
        if (_handle != 0)
        {
            CloseHandle(_handle);
            _handle = 0;
        }
    }
}
