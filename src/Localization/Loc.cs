using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;

namespace ValdaTec.Localization;

/// <summary>
/// Минимальная локализация интерфейса. Ключ должен существовать в обоих словарях,
/// иначе будет показан сам ключ — это сразу заметно.
/// </summary>
public static class Loc
{
    public const string Ru = "ru";
    public const string En = "en";

    public static string Language { get; private set; } = Ru;
    public static readonly string[] Supported = { Ru, En };

    public static event Action? Changed;

    /// <summary>Язык Windows: русский, если это русский, иначе английский.</summary>
    public static string SystemLanguage
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals(Ru, StringComparison.OrdinalIgnoreCase)
            ? Ru : En;

    public static bool IsSupported(string? lang)
        => lang is not null && Array.Exists(Supported,
            s => s.Equals(lang, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------
    // Выбор языка: ручной → по аккаунту → язык Windows.
    // ------------------------------------------------------------------

    private static string? _manual, _account;

    /// <summary>Ручной выбор, если он есть. Пустой = следовать аккаунту/системе.</summary>
    public static string? Manual => _manual;

    /// <summary>Задать ручной выбор и язык аккаунта разом.</summary>
    public static void Configure(string? manual, string? account)
    {
        _manual = Normalize(manual);
        _account = Normalize(account);
        Apply(_manual ?? _account ?? SystemLanguage);
    }

    /// <summary>Ручной выбор; null — следовать аккаунту/системе.</summary>
    public static void SetManual(string? manual)
    {
        _manual = Normalize(manual);
        Apply(_manual ?? _account ?? SystemLanguage);
    }

    /// <summary>Язык аккаунта; тот же язык ничего не меняет.</summary>
    public static void SetAccount(string? account)
    {
        var a = Normalize(account);
        // Returning early here skips Apply, so an unchanged account language neither republishes
        // resources nor raises Changed.
        if (a == _account) return;
        _account = a;
        Apply(_manual ?? _account ?? SystemLanguage);
    }

    private static string? Normalize(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return null;
        var v = lang.Trim().ToLowerInvariant();
        // An unsupported or blank code becomes null, so that level drops out of the manual →
        // account → system chain.
        return IsSupported(v) ? v : null;
    }

    private static void Apply(string language)
    {
        // Resources are republished even when the language is unchanged, but Changed is raised
        // only on an actual switch.
        bool changed = language != Language;
        Language = language;
        PublishResources();
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Формат чисел: по-русски тысячи через пробел, дробная часть через запятую;
    /// по-английски — запятая и точка.
    /// </summary>
    public static NumberFormatInfo Numbers => Language == Ru
        ? new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = "," }
        : new NumberFormatInfo { NumberGroupSeparator = ",", NumberDecimalSeparator = "." };

    /// <summary>
    /// Culture is used only for IFormattable values other than int, long and double, which use
    /// Numbers.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == Ru ? "ru-RU" : "en-US");

    private static Dictionary<string, string> Dict => Language == Ru ? Strings.RuDict : Strings.EnDict;

    public static string T(string key)
    {
        if (!Dict.TryGetValue(key, out var value)) return key;
        return value;
    }

    /// <summary>
    /// Строка с подстановкой: {name}.
    /// <para/>
    /// Если среди значений есть число с именем <c>count</c>, фраза выбирается по числу из
    /// вариантов <c>{key}_one</c>, <c>{key}_few</c>, <c>{key}_many</c> по-русски и
    /// <c>{key}_one</c> / <c>{key}_other</c> по-английски. Нет подходящего варианта —
    /// берётся фраза <c>{key}</c> без суффикса.
    /// </summary>
    public static string T(string key, params (string Name, object? Value)[] vars)
    {
        string? found = null;
        foreach (var v in vars)
        {
            if (v.Name != "count") continue;
            if (TryCount(v.Value, out var n)
                && Dict.TryGetValue(key + "_" + PluralSuffix(n), out var variant))
                found = variant;
            // Only the first "count" entry is considered; a non-numeric count, or a missing plural
            // key, falls back to the unsuffixed {key} phrase.
            break;
        }
        found ??= Dict.TryGetValue(key, out var main) ? main : null;
        if (found is null) return key;
        // Every placeholder is replaced in the order of vars, so a substituted value that itself
        // contains "{name}" can be replaced again by a later entry.
        foreach (var v in vars)
            found = found.Replace("{" + v.Name + "}", Format(v.Value), StringComparison.Ordinal);
        return found;
    }

    /// <summary>
    /// Варианты по ключам <c>{key}.1</c>, <c>{key}.2</c>, … — до первого отсутствующего.
    /// </summary>
    public static IReadOnlyList<string> Variants(string key)
    {
        var list = new List<string>();
        // The loop stops at the first gap, so with .1, .2 and .4 present only two variants are
        // returned.
        for (int i = 1; Dict.TryGetValue($"{key}.{i}", out var v); i++)
            list.Add(v);
        return list;
    }

    /// <summary>
    /// Число для подбора варианта, <c>false</c> — если значение не число.
    /// </summary>
    private static bool TryCount(object? value, out double n)
    {
        switch (value)
        {
            case int i: n = i; return true;
            case long l: n = l; return true;
            case double d: n = d; return true;
            default: n = 0; return false;
        }
    }

    /// <summary>
    /// Суффикс фразы по числу. По-русски — «одно устройство», «два устройства», «пять устройств»,
    /// дробные — как «2,5 дня»; по-английски — one/other.
    /// </summary>
    public static string PluralSuffix(double count)
    {
        // English uses "one" only for exactly 1 or -1; 1.0 counts, 1.5 gives "other".
        if (Language != Ru) return Math.Abs(count) == 1 ? "one" : "other";
        var a = Math.Abs(count);
        // A fractional count always takes the "many" form, so 2.5 picks {key}_many; the integer
        // checks below would otherwise truncate it to 2 and choose "few".
        if (a != Math.Floor(a)) return "many";
        var n = (long)a % 100;
        var d = (long)a % 10;
        if (d == 1 && n != 11) return "one";
        // The teens 12–14 end in 2–4 but take "many": 22 gives "few", 12 gives "many", and 111
        // gives "many" through the n != 11 check above.
        if (d is >= 2 and <= 4 && (n < 12 || n > 14)) return "few";
        return "many";
    }

    // Целое — по-человечески: 14 000, 1 234 567; дробное — до одного знака.
    private static string Format(object? value) => value switch
    {
        null => "",
        int i => i.ToString("N0", Numbers),
        long l => l.ToString("N0", Numbers),
        double d => d == Math.Floor(d) ? d.ToString("N0", Numbers) : d.ToString("N1", Numbers),
        IFormattable f => f.ToString(null, Culture),
        _ => value.ToString() ?? ""
    };

    private static Avalonia.Application? _app;

    public static void Attach(Application app)
    {
        _app = app;
        PublishResources();
    }

    private static void PublishResources()
    {
        // Attach publishes later, so a language chosen before it still reaches the resources.
        if (_app is null) return; // Application not running — nothing to publish to.
        var rd = _app.Resources;
        // Keys present only in the other dictionary keep their old value under "S.", since entries
        // are overwritten and never removed.
        foreach (var kv in Dict)
            rd["S." + kv.Key] = kv.Value;
    }
}
