// Stands in for the Raldavio Office client, RaldavioOfficeStaging.exe: the background process that runs in
// each signed-in user's session. Only its update channel is kept: the named pipe
// RaldavioOfficeStaging-update-<own pid>, one request line in, one reply line out (UTF-8), served until the
// process is ended. --busy makes it report unsaved work; --now makes it answer a countdown with «update now».
// Off Windows the pipe is a Unix socket in the temporary folder; a client started as another user leaves it
// open to the updater (the stand-in of SYSTEM, root) and needs no HOME.
using System.IO.Pipes;
using System.Text;

var busy = args.Contains("--busy");
var now = args.Contains("--now");
var name = "RaldavioOfficeStaging-update-" + Environment.ProcessId;
var encoding = new UTF8Encoding(false);

using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None);
while (true)
{
    pipe.WaitForConnection();
    try
    {
        using var reader = new StreamReader(pipe, encoding, false, 1024, leaveOpen: true);
        using var writer = new StreamWriter(pipe, encoding, 1024, leaveOpen: true) { AutoFlush = true };
        var request = reader.ReadLine();
        string? reply = request switch
        {
            "probe" => "ok",
            "probe-work" => busy ? "busy" : "idle",
            "countdown|end" => "ok",
            _ when request?.StartsWith("countdown|", StringComparison.Ordinal) == true
                && int.TryParse(request.AsSpan("countdown|".Length), out _) => now ? "now" : "wait",
            "close-windows" => "closed|" + Environment.ProcessId,
            "open-window" => "ok",
            _ => null,
        };
        if (reply != null)
        {
            writer.WriteLine(reply);
        }
    }
    catch (IOException)
    {
        // The updater went away mid-exchange; serve the next one.
    }
    pipe.Disconnect();
}
