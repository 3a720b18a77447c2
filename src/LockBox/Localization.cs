/*
 * Loads a language catalog from an embedded JSON resource on first use and resolves UI text
 * through a chain of fallbacks. At startup, Initialize reads a saved language from a per-user
 * settings file, or falls back to the system UI culture. SetLanguage then matches that code to a
 * catalog entry, applies it as the current culture and UI culture, and on a change can save it and
 * raise LanguageChanged. Translate and CurrentFlowDirection both read the code that SetLanguage
 * stores. The exception at the end takes its message from Translate.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace LockBox;

public static class Localization
{
    private const string DefaultLanguageCode = "en";
    private const string ResourceName = "LockBox.Resources.Localization.json";

    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LockBox", "settings.json");

    /// <summary>
    /// Null until the Catalog getter first reads the resource; after that, the parsed data is
    /// reused for every lookup.
    /// </summary>
    private static CatalogData _catalog;
    private static string _currentLanguageCode = DefaultLanguageCode;

    public static event EventHandler LanguageChanged;

    public static IReadOnlyList<LanguageOption> Languages => Catalog.Languages;

    public static string CurrentLanguageCode => _currentLanguageCode;

    private static CatalogData Catalog
    {
        get
        {
            if (_catalog != null)
            {
                return _catalog;
            }

            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("Localization resource is missing.");
            using StreamReader reader = new StreamReader(stream);
            string json = reader.ReadToEnd();
            // Case-insensitive matching lets lower-case JSON names such as "languages" bind to the
            // CatalogData properties.
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // A JSON literal null makes Deserialize return null, which is turned into an exception
            // instead of being cached.
            _catalog = JsonSerializer.Deserialize<CatalogData>(json, options)
                ?? throw new InvalidOperationException("Localization resource is invalid.");
            return _catalog;
        }
    }

    public static void Initialize()
    {
        string savedLanguage = LoadSavedLanguage();
        // Passing false twice means startup neither rewrites the settings file nor notifies
        // listeners.
        SetLanguage(string.IsNullOrWhiteSpace(savedLanguage) ? CultureInfo.CurrentUICulture.Name : savedLanguage, false, false);
    }

    public static void SetLanguage(string requestedCode, bool persist = true, bool raiseEvent = true)
    {
        string code = NormalizeLanguageCode(requestedCode);
        CultureInfo culture = GetCulture(code);
        // The cultures are applied before the equality check, so an unchanged code such as the
        // initial "en" still sets the thread cultures.
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;

        if (_currentLanguageCode.Equals(code, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _currentLanguageCode = code;
        if (persist)
        {
            SaveLanguage(code);
        }

        if (raiseEvent)
        {
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static string Translate(string key, params object[] args)
    {
        // The lookup for "pt-BR" tries OperationRecoveryTranslations, then the "pt-BR" table, then
        // "pt", then "en". If none of these has the key, the key itself is returned.
        string text = OperationRecoveryTranslations.Find(_currentLanguageCode, key)
            ?? FindTranslation(_currentLanguageCode, key)
            ?? FindTranslation(GetNeutralCode(_currentLanguageCode), key)
            ?? FindTranslation(DefaultLanguageCode, key)
            ?? key;

        // Formatting only when arguments are given keeps text with literal braces from reaching
        // string.Format.
        if (args.Length != 0)
        {
            return string.Format(CultureInfo.CurrentCulture, text, args);
        }

        return text;
    }

    public static FlowDirection CurrentFlowDirection()
    {
        if (!GetCulture(_currentLanguageCode).TextInfo.IsRightToLeft)
        {
            return FlowDirection.LeftToRight;
        }

        return FlowDirection.RightToLeft;
    }

    private static string NormalizeLanguageCode(string requestedCode)
    {
        if (string.IsNullOrWhiteSpace(requestedCode))
        {
            return DefaultLanguageCode;
        }

        IReadOnlyList<LanguageOption> languages = Languages;
        // The catalog's own spelling of the code is returned, not the caller's casing.
        LanguageOption exactMatch = languages.FirstOrDefault(language =>
            language.Code.Equals(requestedCode, StringComparison.OrdinalIgnoreCase));
        if (exactMatch != null)
        {
            return exactMatch.Code;
        }

        string neutralCode = GetNeutralCode(requestedCode);
        LanguageOption neutralMatch = languages.FirstOrDefault(language =>
            language.Code.Equals(neutralCode, StringComparison.OrdinalIgnoreCase));
        if (neutralMatch != null)
        {
            return neutralMatch.Code;
        }

        // If "de-AT" is requested and only "de-DE" is listed, the exact and neutral matches both
        // fail, and this finds "de-DE" because its neutral part is "de". A code with no match
        // becomes "en", even when "en" is not in the catalog.
        return languages.FirstOrDefault(language =>
                GetNeutralCode(language.Code).Equals(neutralCode, StringComparison.OrdinalIgnoreCase))?.Code
            ?? DefaultLanguageCode;
    }

    private static string FindTranslation(string languageCode, string key)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return null;
        }

        // The lookups use each dictionary's default comparer, and a missing language or key
        // returns null so Translate moves to its next fallback.
        if (!Catalog.Translations.TryGetValue(languageCode, out Dictionary<string, string> translations)
            || !translations.TryGetValue(key, out string value))
        {
            return null;
        }

        return value;
    }

    private static string GetNeutralCode(string code)
    {
        // For "zh-Hant-TW" this gives "zh"; for input made only of dashes, the split is empty and
        // the input is returned unchanged.
        return code.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? code;
    }

    private static CultureInfo GetCulture(string code)
    {
        try
        {
            // Unknown names throw CultureNotFoundException, so the culture for "en" is used
            // instead.
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.GetCultureInfo(DefaultLanguageCode);
        }
    }

    private static string LoadSavedLanguage()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return null;
            }

            Dictionary<string, string> settings =
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath));
            // Any failure to read or parse the file yields null, and Initialize then uses the
            // system UI culture.
            return settings != null && settings.TryGetValue("language", out string language) ? language : null;
        }
        catch
        {
            return null;
        }
    }

    private static void SaveLanguage(string code)
    {
        // The whole file is rewritten and holds only the "language" entry. Write errors propagate
        // to the SetLanguage caller.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["language"] = code
        }));
    }

    /// <summary>
    /// Translations is keyed first by language code and then by text key. Both properties default
    /// to empty, so a section missing from the JSON leaves an empty collection.
    /// </summary>
    private sealed class CatalogData
    {
        public List<LanguageOption> Languages { get; set; } = new List<LanguageOption>();

        public Dictionary<string, Dictionary<string, string>> Translations { get; set; } =
            new Dictionary<string, Dictionary<string, string>>();
    }
}

public sealed class ContainerDestructionTriggeredException : Exception
{
    /// <summary>
    /// The message uses whichever language is current when the exception is constructed.
    /// </summary>
    public ContainerDestructionTriggeredException()
        : base(Localization.Translate("ContainerDestructionCompleted"))
    {
    }
}
