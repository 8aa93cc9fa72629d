/*
 * Reads and writes AppSettings as camel-case JSON at one file path. Load returns defaults when the
 * file is missing or cannot be read. When deserializing the whole document fails, Load keeps each
 * top-level property that deserializes on its own, then drops and logs the rest. Save writes a
 * temporary sibling file, moves it over the target, and removes the temporary file if saving
 * fails.
 */
using System.Text.Json;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Infrastructure;

namespace ClaudeWatch.Core.Settings;

public sealed class SettingsStore
{
    /// <summary>
    /// Case-insensitive matching lets hand-edited keys such as SoundEnabled still bind, while Save
    /// always writes camel case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly IAppLogger? _logger;

    public SettingsStore(string? filePath = null, IAppLogger? logger = null)
    {
        FilePath = filePath ?? DefaultFilePath;
        _logger = logger;
    }

    // 本番用の設定ファイル
    public static string DefaultFilePath => ClaudeWatchPaths.SettingsFile;

    public string FilePath { get; }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(FilePath);
            try
            {
                return JsonSerializer.Deserialize<AppSettings>(json, Options) ?? new AppSettings();
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                // The file is retried property by property. If the text is not valid JSON at all,
                // JsonDocument.Parse throws JsonException, and the outer catch turns that into all
                // defaults.
                return LoadWithoutUnreadableProperties(json);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            // 設定の不備で起動不能になると復旧手段がない。読み取りと解析の失敗は既定値での起動に退避する
            _logger?.Warn($"設定ファイルを読み取れなかったため、すべての設定を既定値で起動します（ファイルは書き換えません）: {FilePath} ({exception.Message})");
            return new AppSettings();
        }
    }

    // JSON 全体の解析に失敗したとき、プロパティ単位で読み取れる設定はファイルの値のまま保ち、
    // 読み取れない項目だけを既定値にする
    private AppSettings LoadWithoutUnreadableProperties(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            // A root that is not an object, such as an array, is raised as JsonException so that
            // Load's outer catch falls back to defaults.
            throw new JsonException($"設定の最上位が JSON オブジェクトではありません: {document.RootElement.ValueKind}");
        }

        var readableProperties = new List<JsonProperty>();
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (CanRead(property))
            {
                readableProperties.Add(property);
                continue;
            }

            var rawValue = property.Value.GetRawText();
            // 長い値は先頭 200 文字に切り詰めて記録する
            _logger?.Warn($"設定「{property.Name}」の値 {(rawValue.Length > 200 ? rawValue[..200] + "…" : rawValue)} を読み取れなかったため、この項目だけ既定値を使います（他の設定はファイルの値のまま読み込みました）: {FilePath}");
        }

        // Only the readable properties are rewritten into one object and deserialized together.
        // For example, {"logRetentionDays":"x","soundEnabled":false} loads with LogRetentionDays 7
        // and SoundEnabled false.
        return JsonSerializer.Deserialize<AppSettings>(ToJsonObject(readableProperties), Options) ?? new AppSettings();
    }

    // そのプロパティ単独で AppSettings に読み込めるか
    private static bool CanRead(JsonProperty property)
    {
        try
        {
            // System.Text.Json ignores unknown names by default, so a property that AppSettings
            // lacks still counts as readable.
            JsonSerializer.Deserialize<AppSettings>(ToJsonObject(new[] { property }), Options);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return false;
        }
    }

    private static byte[] ToJsonObject(IEnumerable<JsonProperty> properties)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in properties)
            {
                property.WriteTo(writer);
            }
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public void Save(AppSettings settings)
    {
        var temporaryPath = FilePath + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(settings, Options);
            File.WriteAllText(temporaryPath, json);
            // Moving with overwrite replaces the old file in one step, so a failure while writing
            // leaves the previous settings in place instead of a partial file.
            File.Move(temporaryPath, FilePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The failure is logged and swallowed, so callers get no signal that the settings were
            // not saved.
            _logger?.Error($"設定の保存に失敗しました: {FilePath} ({exception.Message})", exception);
            TryDeleteTemporaryFile(temporaryPath);
        }
    }

    private void TryDeleteTemporaryFile(string temporaryPath)
    {
        try
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.Warn($"一時ファイルを削除できませんでした: {temporaryPath} ({exception.Message})");
        }
    }
}
