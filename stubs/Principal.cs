// Stand-in for the Windows accounts (System.Security.Principal), compiled into the service off Windows
// beside Registry.cs. The account running is the effective uid, named as the advapi32 stand-in names
// it: uid 0 is S-1-5-18 (SYSTEM), uid N is S-1-5-21-0-0-0-N. A service account NT SERVICE\NAME has
// the SID Windows derives for it. Only the members the service calls.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Security.Principal;

internal sealed class WindowsIdentity
{
    private WindowsIdentity(SecurityIdentifier user)
    {
        User = user;
    }

    internal SecurityIdentifier? User { get; }

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEffectiveUserId();

    internal static WindowsIdentity GetCurrent()
    {
        var uid = GetEffectiveUserId();

        return new WindowsIdentity(new SecurityIdentifier(uid == 0 ? "S-1-5-18" : "S-1-5-21-0-0-0-" + uid));
    }
}

internal sealed class SecurityIdentifier
{
    private static readonly Regex Form = new(@"^S-1-(\d+)((-\d+){0,15})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // S-1-AUTHORITY-SUBAUTHORITY..., each subauthority a 32-bit number.
    internal SecurityIdentifier(string sddlForm)
    {
        var match = Form.Match(sddlForm);

        if (!match.Success || !ulong.TryParse(match.Groups[1].Value, out var authority) || authority >= 1UL << 48)
        {
            throw new ArgumentException("not a SID: " + sddlForm, nameof(sddlForm));
        }

        var parts = new List<string> { "S-1", authority.ToString() };

        foreach (var part in match.Groups[2].Value.Split('-', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!uint.TryParse(part, out var subAuthority))
            {
                throw new ArgumentException("not a SID: " + sddlForm, nameof(sddlForm));
            }

            parts.Add(subAuthority.ToString());
        }

        Value = string.Join('-', parts);
    }

    internal SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid)
        : this(sidType == WellKnownSidType.InteractiveSid ? "S-1-5-4" : throw new ArgumentException("not known here: " + sidType, nameof(sidType)))
    {
    }

    internal string Value { get; }

    public static explicit operator SecurityIdentifier(IdentityReference identity)
    {
        return new SecurityIdentifier(identity.Value);
    }
}

internal sealed class NTAccount
{
    private const string ServiceDomain = @"NT SERVICE\";

    private readonly string _name;

    internal NTAccount(string name)
    {
        _name = name;
    }

    // A service's SID: S-1-5-80- and the SHA-1 of its upper-cased name in UTF-16LE, as five
    // little-endian 32-bit numbers.
    internal SecurityIdentifier Translate(Type targetType)
    {
        if (!_name.StartsWith(ServiceDomain, StringComparison.OrdinalIgnoreCase))
        {
            throw new IdentityNotMappedException("not a service account: " + _name);
        }

        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(_name[ServiceDomain.Length..].ToUpperInvariant()));
        var parts = Enumerable.Range(0, 5).Select(index => BinaryPrimitives.ReadUInt32LittleEndian(hash.AsSpan(index * 4)));

        return new SecurityIdentifier("S-1-5-80-" + string.Join('-', parts));
    }
}
