/*
 * Holds the user's settings and persists them as indented JSON in settings.json under the local
 * application data folder. Current loads the file once, on first access. A missing file gives
 * defaults, and so does an unreadable or malformed one, after the error is reported. Save writes
 * the whole object to a uniquely named temporary file beside the target and then moves it over the
 * target, so a failed write leaves the existing file as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelriDor.Diagnostics;
using MelriDor.Localization;

namespace MelriDor.Configuration;

internal sealed class AppPreferences
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriDor");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.json");
    private static readonly object SaveLock = new();
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs Load at most once, even when several threads read
    /// Current at the same moment.
    /// </summary>
    private static readonly Lazy<AppPreferences> CurrentPreferences = new(() => Load());

    public static AppPreferences Current => CurrentPreferences.Value;
    public string LastMapFilePath { get; set; } = string.Empty;
    public int ResponseTimeoutMilliseconds { get; set; } = 200;
    public int MinimumRequestGapMilliseconds { get; set; } = 2;
    private string _languageCode = "en";

    /// <summary>
    /// JSON properties that match no property here are kept in this dictionary and written back by
    /// Save, so unknown keys survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalSettings { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Every assignment, including the one the deserializer makes, passes through
    /// TextCatalog.ParseLanguageCode and then TextCatalog.LanguageCode before it is stored.
    /// </summary>
    public string LanguageCode { get => _languageCode; set => _languageCode = TextCatalog.LanguageCode(TextCatalog.ParseLanguageCode(value)); }

    internal static AppPreferences Load(string? path = null)
    {
        string filePath = path is null ? FilePath : Path.GetFullPath(path);
        try
        {
            // A file whose JSON is the literal null deserializes to null; throwing here sends it
            // down the same default-settings path as a parse error.
            return File.Exists(filePath)
                ? JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(filePath))
                    ?? throw new JsonException("The settings file contains no settings object.")
                : new AppPreferences();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only a failure on the default file is reported; an explicit path returns defaults
            // without notice.
            if (path is null)
            {
                ApplicationErrorLog.WriteAndNotify(
                    exception,
                    "Application settings could not be read. Default settings were loaded and the previous file was preserved.");
            }
            return new AppPreferences();
        }
    }

    public void Save(string? path = null)
    {
        string filePath = path is null ? FilePath : Path.GetFullPath(path);
        lock (SaveLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            string temporaryPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temporaryPath, filePath, overwrite: true);
            }
            finally
            {
                // After a successful Move the temporary file no longer exists, so this only
                // removes a leftover from a failed write; errors from the write itself still reach
                // the caller.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    if (path is null)
                    {
                        ApplicationErrorLog.Write(exception, "Cleaning up the temporary application settings file");
                    }
                }
            }
        }
    }
}
