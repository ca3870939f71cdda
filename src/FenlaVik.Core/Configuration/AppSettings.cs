/*
 * Loads and saves the support contact as indented JSON in appsettings.json beside the application
 * binaries. On first load it writes a defaults file.
 */
using System.Text.Json;
using FenlaVik.Core.Reporting;

namespace FenlaVik.Core.Configuration;

public class AppSettings
{
    private static readonly string SettingsPath =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

    public SupportContact SupportContact { get; set; } = new();

    public static AppSettings Load()
    {
        if (!File.Exists(SettingsPath))
        {
            var defaults = new AppSettings();
            defaults.Save();
            return defaults;
        }

        var json = File.ReadAllText(SettingsPath);
        // A file holding the JSON literal null gives fresh defaults, which are not saved back.
        // Malformed JSON makes the deserializer throw.
        return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
    }

    public void Save()
    {
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }
}
