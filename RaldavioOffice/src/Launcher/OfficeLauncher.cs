using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Raldavio.Office.Service;

namespace Raldavio.Office.Launcher;

// Tiny integrity gate in front of the per-user staging client. This GUI
// launcher verifies the active signed payload before starting the client
// executable from that payload's bin directory.
internal static class Program
{
    private const string Product = "raldavio-office-staging";
    private const string Profile = "staging";

    private const string ReleasePublicKey = OfficeLauncherTrust.ReleasePublicKey;

    // Pass every token through ArgumentList so the client receives the
    // launcher's arguments unchanged.
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var installRoot = OfficeVersionLayout.ResolveInstallRoot(AppContext.BaseDirectory);
            var payloadRoot = OfficeVersionLayout.ResolvePayloadRoot(
                installRoot, Product, Profile, ReleasePublicKey);
            var client = Path.Combine(
                payloadRoot, "bin", OfficeVersionLayout.ClientExecutable(Profile));
            if ((File.GetAttributes(client)
                    & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new InvalidDataException("client executable is not a regular file");
            }

            // Bound to the verified payload path above. It starts the client,
            // then exits.
            var start = new ProcessStartInfo(client)
            {
                WorkingDirectory = Path.GetDirectoryName(client)!,
                UseShellExecute = false,
            };
            foreach (var argument in args)
            {
                start.ArgumentList.Add(argument);
            }
            if (Process.Start(start) == null)
            {
                throw new InvalidOperationException(
                    "Raldavio Office could not be started");
            }
            return 0;
        }
        catch (Exception error) when (error is IOException or
            UnauthorizedAccessException or InvalidDataException or
            CryptographicException or
            FormatException or System.Security.SecurityException or
            InvalidOperationException or ArgumentException or
            JsonException or KeyNotFoundException or
            Win32Exception or BadImageFormatException)
        {
            MessageBox.Show(
                "לא ניתן להפעיל את Raldavio Office. קובצי התוכנה או העדכון " +
                "אינם תקינים. הפעילו מחדש את המתקין או פנו לתמיכה.",
                "Raldavio Office", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}

internal static class OfficeLauncherTrust
{
    // Public half of the release ECDSA P-256 signing key.
    internal const string ReleasePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFzjDUorm75W+Wu/4glzT6hElDE0aoiC1pqK9ECb5d864xr+PF9tW5olEgXUxjbDc+DsJTtOyr/dk9GocuHVvZw==";
}
