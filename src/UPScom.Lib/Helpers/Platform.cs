using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.InteropServices;

namespace UPScom.Lib.Helpers;
public static class Platform
{
    private static ILogger _logger = NullLogger.Instance;
    /// <summary>
    /// Broadcasts are on until SetBroadcastNotificationsEnabled(false) is called; the flag is read
    /// on every send.
    /// </summary>
    private static bool _broadcastNotificationsEnabled = true;

    /// <summary>
    /// Sets the logger for platform operations
    /// </summary>
    public static void SetLogger(ILogger logger)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Sets whether broadcast notifications are enabled for the application.
    /// </summary>
    public static void SetBroadcastNotificationsEnabled(bool enabled)
    {
        _broadcastNotificationsEnabled = enabled;
        _logger.LogDebug("Broadcast notifications enabled: {Enabled}", enabled);
    }

    /// <summary>
    /// Checks if the current platform is Windows
    /// </summary>
    public static Boolean IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Checks if the current platform is Linux
    /// </summary>
    public static Boolean IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    /// <summary>
    /// Determines if the current os is MacOs
    /// </summary>
    public static Boolean IsMacOS() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Is the current platform 64-bit?
    /// </summary>
    /// <returns>True if the platform is 64 bit</returns>
    public static Boolean Is64BitPlatform() => Environment.Is64BitOperatingSystem;

    /// <summary>
    /// Is the current process 64 bit?
    /// </summary>
    /// <returns>True if the current process is 64 bit.</returns>
    public static Boolean Is64BitProcess() => Environment.Is64BitProcess;

    public static Version GetCLRVersion() => Environment.Version;

    public static OperatingSystem GetOSVersion() => Environment.OSVersion;

    public static Architecture GetOsArchitecture() => RuntimeInformation.OSArchitecture;
    
    public static String GetOsDescription() 
    {            
        if (IsLinux()) 
        {
            //  Usually the following work before mono 4.2.4,
            //  check if the File\Directory exist for other distros

            // "/etc/*-release"
            // "/etc/debian_version"
            // "/etc/redhat-release" 
            // "/etc/SuSE-release"
           
            //  https://linux.die.net/man/5/os-release

            String osReleaseStr = Filesystem.cat ("/etc/*-release");

            // A null or empty read, or no PRETTY_NAME line, falls back to the runtime's OS
            // description.
            if (!String.IsNullOrEmpty (osReleaseStr)) {
                
                // Carriage returns are dropped so CRLF files split on LF alone. The value is
                // everything after the first '=', outer quotes trimmed: PRETTY_NAME="Debian
                // GNU/Linux 7 (wheezy)" gives Debian GNU/Linux 7 (wheezy).
                foreach (var pair in osReleaseStr.Replace("\r", "").Split ('\n'))
                {
                    // PRETTY_NAME="Fedora 22 (Workstation Edition)"
                    // PRETTY_NAME="Ubuntu 14.04.2 LTS LTS"
                    // PRETTY_NAME="Debian GNU/Linux 7 (wheezy)"
                    if (pair.StartsWith ("PRETTY_NAME", StringComparison.Ordinal))
                        return pair.Substring (pair.IndexOf ('=', StringComparison.Ordinal) + 1).Trim ('"');
                }
            }
        }    

        return RuntimeInformation.OSDescription;
    }

    /// <summary>
    /// Send a broadcast message to all users.
    /// </summary>
    /// <param name="message">The message. Use "\r\n" for a new line.</param>
    public static void SendBroadcastNotifyMessage(string message)
    {
        // Blank messages return before the enabled check, so they are never logged.
        if (string.IsNullOrWhiteSpace(message)) return;
        
        if (!_broadcastNotificationsEnabled)
        {
            _logger.LogDebug("Broadcast notifications are disabled - skipping message");
            return;
        }
        
        // Errors are only logged as warnings; broadcasting never throws to the caller, and other
        // platforms send nothing.
        try
        {
            _logger.LogDebug("Sending broadcast notification message");
            
            if (OperatingSystem.IsWindows())
            {
                SendWindowsNotification(message);
            }
            else if (OperatingSystem.IsLinux())
            {
                SendLinuxNotification(message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send broadcast notification message");
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SendWindowsNotification(string message)
    {
        try
        {
            // wall command doesn't exist on Windows
            // Use msg command to send to all sessions on the machine
            // This works on Windows Server editions and some workstation editions
            using var process = new Process();
            process.StartInfo.FileName = "msg.exe";
            // CRLF becomes " - " and double quotes become single quotes, so the whole text stays
            // one quoted argument to msg.exe.
            process.StartInfo.Arguments = $"* /TIME:30 \"{message.Replace("\r\n", " - ").Replace("\"", "'")}\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;
            
            process.Start();
            
            // Add timeout to prevent hanging
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                _logger.LogWarning("Windows notification process timed out and was killed");
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Windows notification via msg.exe failed - may not be available on this edition");
            // Windows doesn't have a universal wall equivalent on all editions
            // This is expected and not an error condition
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static void SendLinuxNotification(string message)
    {
        var scriptPath = Path.Combine(AppContext.BaseDirectory, "system_message.sh");
        
        // A missing script is a normal case: it is logged at debug and the message is dropped.
        if (!File.Exists(scriptPath))
        {
            _logger.LogDebug("Linux notification script not found: {ScriptPath}", scriptPath);
            return;
        }
        
        try
        {
            using var process = new Process();
            process.StartInfo.FileName = "bash";
            process.StartInfo.ArgumentList.Add(scriptPath);
            // ArgumentList passes the message as one argument without shell parsing, so quotes, $
            // and newlines reach the script unchanged.
            process.StartInfo.ArgumentList.Add(message);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;
            
            process.Start();
            
            // Add timeout to prevent hanging
            if (!process.WaitForExit(5000))
            {
                process.Kill();
                _logger.LogWarning("Linux notification script timed out and was killed");
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Linux notification script execution failed");
        }
    }

    /// <summary>
    /// Backslashes are doubled first; doing it later would double the ones added before quotes, $
    /// and backquotes. Null or empty input is returned as is.
    /// </summary>
    private static string EscapeShellArgument(string arg)
    {
        // Basic shell argument escaping
        if (string.IsNullOrEmpty(arg)) return arg;
        
        return arg.Replace("\\", "\\\\")
                 .Replace("\"", "\\\"")
                 .Replace("$", "\\$")
                 .Replace("`", "\\`");
    }

	#region Linux Interops
	/// <summary>
	/// Checks if the specified command is present on the system (Linux only)
	/// </summary>
	public static Boolean CheckIfCommandIsPresent(String command)
    {
        // Windows is not checked: every command is reported present.
        if (Platform.IsWindows()) {
            return true;
        }

        if (Platform.IsLinux()) {

            try {

                using var process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                
                process.StartInfo.FileName = "sh";
                process.StartInfo.ArgumentList.Add("-c");
                // The command name arrives as $0, not spliced into the script text, so it is never
                // parsed as shell code; null becomes an empty name.
                process.StartInfo.ArgumentList.Add("command -v \"$0\"");
                process.StartInfo.ArgumentList.Add(command ?? string.Empty);

                process.Start();
                // Stdout is read to the end before waiting, so a full pipe cannot deadlock the
                // child.
                var string_out = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Presence is judged by any output, not by exit code; command -v prints only when
                // it finds something.
                var isPresent = !String.IsNullOrEmpty(string_out);
                _logger.LogDebug("Command '{Command}' presence check: {IsPresent}", command, isPresent);

                return isPresent;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to check if command '{Command}' is present", command);
                // A failure to run sh counts as absent.
                return false;
            }            
        }
        
        // Platforms other than Windows and Linux, such as macOS, always report absent.
        return false;
    }
	#endregion
}
