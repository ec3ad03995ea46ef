using System.IO;
using Microsoft.Win32;

namespace VelteDor.Foundry.App.Community;

public static class CommunityProtocolRegistration
{
    private const string Scheme = "com.veltedor.foundry";

    public static void RegisterForCurrentUser(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // Absolute, so launch works regardless of working directory.
        var fullExecutablePath = Path.GetFullPath(executablePath);
        using var protocol = Registry.CurrentUser.CreateSubKey(
            $@"Software\Classes\{Scheme}",
            writable: true);
        if (protocol is null)
        {
            throw new InvalidOperationException(
                "Could not register the Foundry OAuth callback protocol.");
        }

        protocol.SetValue(null, "URL:VelteDor Foundry");
        // The empty "URL Protocol" value makes Windows treat this key as a link scheme.
        protocol.SetValue("URL Protocol", string.Empty);
        using var command = protocol.CreateSubKey(@"shell\open\command", writable: true);
        if (command is null)
        {
            throw new InvalidOperationException(
                "Could not register the Foundry OAuth callback command.");
        }

        // Quotes keep paths and callback URLs with spaces as single arguments.
        command.SetValue(null, $"\"{fullExecutablePath}\" \"%1\"");
    }
}
