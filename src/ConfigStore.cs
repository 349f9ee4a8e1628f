using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace LantaTix;

/// <summary>Where LORVAREL Backup keeps its own files, and where it starts itself with Windows.</summary>
public static class ConfigStore
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "LORVAREL Backup";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Serializes saves; two overlapping saves would otherwise write the same .tmp file at once.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// LORVAREL Backup's files live with LORVAREL Studios'. LANTATIX_DATA redirects everything for testing,
    /// so the real settings and logs are never touched by a test run.
    /// </summary>
    public static string DataDir
    {
        get
        {
            string? overridden = Environment.GetEnvironmentVariable("LANTATIX_DATA");
            // A blank or whitespace-only override is ignored and the normal folder is used.
            if (!string.IsNullOrWhiteSpace(overridden)) return overridden;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LORVAREL Studios", "LORVAREL Backup");
        }
    }

    public static string ConfigPath => Path.Combine(DataDir, "config.json");
    public static string LogDir => Path.Combine(DataDir, "logs");

    public static AppConfig Load()
    {
        try
        {
            // No file means defaults, and nothing is written until the first Save. A file holding
            // only "null" also gives defaults.
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), Json)
                       ?? new AppConfig();
        }
        catch
        {
            // A config file that won't parse is kept beside itself and a fresh one starts.
            try { File.Copy(ConfigPath, ConfigPath + ".bad", overwrite: true); } catch { }
        }
        return new AppConfig();
    }

    public static void Save(AppConfig config)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(DataDir);
            // Written whole to a side file and then moved over config.json, so a crash mid-write
            // leaves the old settings instead of a truncated file that Load would set aside as
            // bad.
            string tmp = ConfigPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(config, Json));
            File.Move(tmp, ConfigPath, overwrite: true);
        }
    }

    /// <summary>
    /// Whether LORVAREL Backup starts minimized with Windows, through the user's Run key.
    /// </summary>
    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts; a value of any other type reads as off.
            return key?.GetValue(RunValue) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // Quoted because the program path may contain spaces.
            if (value)
                key.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --minimized");
            else
                key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }
}
