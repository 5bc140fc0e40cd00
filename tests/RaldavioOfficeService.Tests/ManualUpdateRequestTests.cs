/*
 * Tests ManualUpdateRequest against a fixed clock, checking which JSON request markers it accepts
 * and what it reports back from them. IsValid takes the raw JSON and returns the id and whether
 * only a check was asked for. TryConsume reads the marker from a runtime folder and moves it aside
 * only when the marker is valid. WaitUntilDue is checked against the runtime folder that
 * OfficePaths resolves.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Raldavio.Office.Service.Tests;

public class ManualUpdateRequestTests
{
    private const string Id = "6f1c2a4e-8d3b-4c5a-9e7f-0a1b2c3d4e5f";
    /// <summary>
    /// A fixed instant, so that every request age in these tests is an exact number of minutes.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 4, 2, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// With its defaults this builds a request that should pass: version 1, the Id GUID, and
    /// requestedAt one minute before Now. A null schema leaves out the "version" key altogether.
    /// </summary>
    private static string Request(int? schema = 1, string id = Id, double requestedMinutesAgo = 1,
        string? mode = null, double? notBeforeMinutesAgo = null)
    {
        // The "O" format keeps the offset, so requestedMinutesAgo 11 gives a requestedAt exactly
        // eleven minutes before Now.
        var request = new JsonObject { ["id"] = id, ["requestedAt"] = Now.AddMinutes(-requestedMinutesAgo).ToString("O") };
        if (schema is not null) request["version"] = schema;
        if (mode is not null) request["mode"] = mode;
        if (notBeforeMinutesAgo is not null) request["notBefore"] = Now.AddMinutes(-notBeforeMinutesAgo.Value).ToString("O");
        return request.ToJsonString();
    }

    /// <summary>
    /// A missing mode and "install" both mean a full update, and only "check" sets the check-only
    /// flag.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("install", false)]
    [InlineData("check", true)]
    public void AcceptsAFreshRequestInEitherMode(string? mode, bool checkOnly)
    {
        Assert.True(ManualUpdateRequest.IsValid(Request(mode: mode), Now, out var id, out var check));
        Assert.Equal(Id, id);
        Assert.Equal(checkOnly, check);
    }

    /// <summary>
    /// Each entry breaks one rule of the default request: version 2, no version, a non-GUID id, an
    /// age of 11 minutes, a time 2 minutes in the future, an unknown mode and truncated JSON.
    /// IsValid must return false for all of them, and must not throw.
    /// </summary>
    public static TheoryData<string> Rejected => new()
    {
        Request(schema: 2),
        Request(schema: null),
        Request(id: "../../not-a-guid"),
        Request(requestedMinutesAgo: 11),
        Request(requestedMinutesAgo: -2),
        Request(mode: "uninstall"),
        "{\"version\":1,",
    };

    [Theory]
    [MemberData(nameof(Rejected))]
    public void RejectsWrongSchemaIdAgeOrMode(string json)
    {
        Assert.False(ManualUpdateRequest.IsValid(json, Now, out _, out _));
    }

    [Fact]
    public void FreshnessCountsFromALaterNotBefore()
    {
        // The 30-minute age would be stale, but the later notBefore of 5 minutes ago sets the age.
        // A notBefore earlier than requestedAt gives no such help, and a notBefore in the future
        // fails.
        Assert.True(ManualUpdateRequest.IsValid(Request(requestedMinutesAgo: 30, notBeforeMinutesAgo: 5), Now, out _));
        Assert.False(ManualUpdateRequest.IsValid(Request(requestedMinutesAgo: 30, notBeforeMinutesAgo: 40), Now, out _));
        Assert.False(ManualUpdateRequest.IsValid(Request(notBeforeMinutesAgo: -5), Now, out _));
    }

    [Fact]
    public void ConsumingMovesAValidRequestAside()
    {
        using var runtime = new TempFolder();
        File.WriteAllText(runtime[ManualUpdateRequest.FileName], Request(mode: "check"));

        Assert.True(ManualUpdateRequest.TryConsume(runtime.Path, Now, out var id, out var checkOnly));

        Assert.Equal((Id, true), (id, checkOnly));
        Assert.False(File.Exists(runtime[ManualUpdateRequest.FileName]));
        // A consumed marker is renamed with its id in the file name, so the next poll no longer
        // sees it.
        Assert.True(File.Exists(runtime[$"update-request.{Id}.handled.json"]));
    }

    /// <summary>
    /// The first row is stale. The second adds 2100 spaces after the opening brace, which keeps the
    /// JSON valid but makes the file too large to be consumed.
    /// </summary>
    [Theory]
    [InlineData(11, 0)]
    [InlineData(1, 2100)]
    public void LeavesAStaleOrOversizedRequestInPlace(double minutesAgo, int padding)
    {
        using var runtime = new TempFolder();
        var json = Request(requestedMinutesAgo: minutesAgo).Insert(1, new string(' ', padding));
        File.WriteAllText(runtime[ManualUpdateRequest.FileName], json);

        Assert.False(ManualUpdateRequest.TryConsume(runtime.Path, Now));
        Assert.True(File.Exists(runtime[ManualUpdateRequest.FileName]));
    }

    [Fact]
    public async Task AWaitForNotBeforeEndsWhenTheMarkerIsConsumed()
    {
        // WaitUntilDue takes no folder, so the marker goes into the runtime folder that
        // OfficePaths resolves.
        var path = Path.Combine(OfficePaths.Resolve().RuntimeDir, ManualUpdateRequest.FileName);
        File.WriteAllText(path, new JsonObject { ["notBefore"] = DateTimeOffset.UtcNow.AddMinutes(2).ToString("O") }.ToJsonString());
        var logged = new List<string>();

        // WaitUntilDue blocks this thread while the marker is due two minutes later. Deleting the
        // marker must end the wait with false, after one "update scheduled at" log line.
        var removal = Task.Delay(500).ContinueWith(_ => File.Delete(path));
        var proceed = ManualUpdateRequest.WaitUntilDue(logged.Add);
        await removal;

        Assert.False(proceed);
        Assert.StartsWith("update scheduled at ", Assert.Single(logged));
    }
}
