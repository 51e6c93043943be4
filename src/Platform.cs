using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Sammelkartenheft;

/// <summary>
/// What the licence needs of the operating system: its folders, its name, the device and the browser.
/// </summary>
public static class Platform
{
    /// <summary>The user's application-data folder.</summary>
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>The short name of the operating system.</summary>
    public static string Name =>
        OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "unix";

    /// <summary>
    /// A stable id of this device: the machine id where the system keeps one, else the machine name,
    /// hashed so that the raw id is not sent.
    /// </summary>
    public static string DeviceId()
    {
        string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        if (id.Length == 0) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }

    /// <summary>Opens the system browser on the url; where none can be started, nothing happens.</summary>
    public static void Open(string url)
    {
        try
        {
            using var process = OperatingSystem.IsWindows()
                ? Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })
                : Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url);
        }
        catch (Win32Exception) { }
    }
}
