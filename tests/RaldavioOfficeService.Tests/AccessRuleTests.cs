/*
 * Unit tests for pure helpers of the service that take plain values and return strings or
 * booleans. They cover the SDDL editors for service start rights and update task access, the check
 * that allows closing clients and the reopen marker, the office window check, and the supervisor's
 * vault-failure line. ServiceHold is the exception: it works on a marker file in a temporary
 * folder.
 */
using Xunit;

namespace Raldavio.Office.Service.Tests;

public class ServiceStartRightsTests
{
    /// <summary>
    /// Rights are read in two-letter pairs: "CRPC" holds CR and PC, so RP is still added. An IU
    /// entry that already has RP is left alone, and with no IU entry a new LCRP one is appended to
    /// the end of the DACL, ahead of any S: part.
    /// </summary>
    [Theory]
    [InlineData("D:(A;;CCLC;;;IU)", "D:(A;;CCLCRP;;;IU)")]
    [InlineData("D:(A;;CRPC;;;IU)", "D:(A;;CRPCRP;;;IU)")]
    [InlineData("D:(A;;CCRPLC;;;IU)", "D:(A;;CCRPLC;;;IU)")]
    [InlineData("D:(A;;CC;;;SY)S:(AU;FA;CCDC;;;WD)", "D:(A;;CC;;;SY)(A;;LCRP;;;IU)S:(AU;FA;CCDC;;;WD)")]
    [InlineData("D:(A;;CC;;;SY)", "D:(A;;CC;;;SY)(A;;LCRP;;;IU)")]
    public void AddStartGrantsRpOnce(string sddl, string expected)
    {
        Assert.Equal(expected, ServiceStartRights.AddStart(sddl, ["IU"]));
    }
}

public class UpdateTaskAccessTests
{
    /// <summary>
    /// The run entry goes first in the DACL. It is not added when an entry already exists for the
    /// SID, or for IU, the alias of S-1-5-4, when the SID is S-1-5-4. A descriptor with no D: part
    /// comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("O:SYD:(A;;FA;;;SY)", "S-1-5-21-1-2-3-1001", "O:SYD:(A;;GRGX;;;S-1-5-21-1-2-3-1001)(A;;FA;;;SY)")]
    [InlineData("D:(A;;GRGX;;;S-1-5-4)", "S-1-5-4", "D:(A;;GRGX;;;S-1-5-4)")]
    [InlineData("D:(A;;GRGX;;;IU)", "S-1-5-4", "D:(A;;GRGX;;;IU)")]
    [InlineData("O:SY", "S-1-5-4", "O:SY")]
    public void AddRunAceInsertsOneRunEntryAheadOfTheDacl(string sddl, string sid, string expected)
    {
        Assert.Equal(expected, UpdateTaskAccess.AddRunAce(sddl, sid));
    }

    [Fact]
    public void RemoveInteractiveAceDropsOnlyTheInteractiveEntries()
    {
        // The IU entry and the S-1-5-4 entry both go; the other entries keep their order.
        Assert.Equal("D:(A;;FA;;;SY)(A;;GRGX;;;S-1-5-21-1)",
            UpdateTaskAccess.RemoveInteractiveAce("D:(A;;GRGX;;;IU)(A;;FA;;;SY)(A;;GRGX;;;S-1-5-4)(A;;GRGX;;;S-1-5-21-1)"));
    }
}

public class UpdateClientsTests
{
    /// <summary>
    /// Each case gives one probe-work reply per client; with no clients at all, closing is allowed,
    /// and a single "busy" reply blocks it.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(true, "idle", "idle")]
    [InlineData(false, "idle", "busy")]
    public void ClosesWindowsOnlyWhenNoClientIsBusy(bool allowed, params string[] replies)
    {
        Assert.Equal(allowed, UpdateClients.AllowCloseAfterProbes(replies));
    }

    [Fact]
    public void TheReopenMarkerNamesEachUserOnceInOrder()
    {
        var now = new DateTimeOffset(2025, 3, 4, 2, 0, 0, TimeSpan.Zero);
        // Three closed clients with one SID twice: the marker must list each SID once, and 1001
        // comes first although 1002 was closed first.
        ClosedClient[] closed = [new("S-1-5-21-0-0-0-1002", 2, 40), new("S-1-5-21-0-0-0-1001", 1, 41), new("S-1-5-21-0-0-0-1002", 2, 42)];

        var marker = UpdateClients.BuildReopenMarker(closed, now, "t");

        // The marker's "at" is parsed back to the exact instant passed in, and version is 1.
        Assert.Equal((1, "t", now), ((int)marker["version"]!, (string)marker["token"]!, DateTimeOffset.Parse((string)marker["at"]!)));
        Assert.Equal("[\"S-1-5-21-0-0-0-1001\",\"S-1-5-21-0-0-0-1002\"]", marker["sids"]!.ToJsonString());
    }
}

public class OfficeWindowRulesTests
{
    /// <summary>
    /// Titles that are only the app's name, in any case, padded or empty, count as no work, and
    /// only for the WINWORD process, whose name is matched regardless of case. EXCEL with a bare
    /// "Excel" title still counts as work, and with no windows it counts as none.
    /// </summary>
    [Theory]
    [InlineData("WINWORD", true, "Word", "Brief.docx - Word")]
    [InlineData("winword", false, "Word", " Microsoft Word ", "")]
    [InlineData("EXCEL", false)]
    [InlineData("EXCEL", true, "Excel")]
    public void OnlyAWordStartSurfaceIsNoRealWork(string process, bool realWork, params string[] titles)
    {
        Assert.Equal(realWork, OfficeWindowRules.HasRealWork(process, titles));
    }
}

public class SupervisorHostLineTests
{
    /// <summary>
    /// The two known codes pass through from the exception message; any other message becomes
    /// vault-failed.
    /// </summary>
    [Theory]
    [InlineData("vault-missing", "vault-missing")]
    [InlineData("vault-unavailable", "vault-unavailable")]
    [InlineData("Access to the path is denied.", "vault-failed")]
    public void NamesTheVaultFailureInOneLine(string message, string code)
    {
        Assert.Equal("{\"v\":1,\"vaultFailed\":\"" + code + "\"}", SupervisorHostLine.VaultFailed(new InvalidOperationException(message)));
    }
}

public class ServiceHoldTests
{
    [Fact]
    public void AHoldLapsesSixHoursAfterItWasSet()
    {
        using var root = new TempFolder();
        ServiceHold.Set(root.Path);
        Assert.True(ServiceHold.Active(root.Path));

        // Backdating the file's write time past six hours is enough to end the hold.
        File.SetLastWriteTimeUtc(root[ServiceHold.FileName], DateTime.UtcNow.AddHours(-6.1));
        Assert.False(ServiceHold.Active(root.Path));

        ServiceHold.Set(root.Path);
        ServiceHold.Clear(root.Path);
        Assert.False(ServiceHold.Active(root.Path));
    }

    [Fact]
    public void TouchingTheHoldCannotExtendIt()
    {
        using var root = new TempFolder();
        // The text records a set time seven hours ago while the file's write time is now; Active
        // still holds, so Active reads the write time.
        File.WriteAllText(root[ServiceHold.FileName], DateTime.UtcNow.AddHours(-7).ToString("o"));
        Assert.True(ServiceHold.Active(root.Path));

        // Copies the recorded set time back onto the write time, so rewriting the file cannot push
        // the expiry later.
        ServiceHold.RestoreSetTime(root.Path);

        Assert.False(ServiceHold.Active(root.Path));
    }
}
