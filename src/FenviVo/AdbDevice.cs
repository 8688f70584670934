/*
 * Holds one entry from `adb devices -l` and builds a Portuguese label for the UI from it. Display
 * combines a cleaned name and model with the serial and a translated state. When Model is missing,
 * the model falls back to the "model:" token in the raw description. Sanitize drops blank or
 * placeholder values so they never reach the label.
 */
using System;
using System.Runtime.Versioning;

namespace FenviVo;

public sealed record AdbDevice(
    string Serial,
    string State,
    string Description,  // resto da linha de `adb devices -l`
    string? Model = null,      // model:…
    string? DeviceName = null  // device:…
)
{
    public string Display
    {
        get
        {
            var stateUi = TranslateStateForUi(State);

            // Preferir Model, com fallback para token da descrição
            var model = Sanitize(Model) ?? Sanitize(TryParseToken(Description, "model:"));
            var name = Sanitize(DeviceName);

            // For name "Pixel", model "Pixel_7", serial "abc" and state "device", the label is
            // "Pixel • Pixel_7 (abc) [dispositivo]". Each missing part drops out, down to just the
            // serial and state.
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(model))
                return $"{name} • {model} ({Serial}) [{stateUi}]";

            if (!string.IsNullOrWhiteSpace(name))
                return $"{name} ({Serial}) [{stateUi}]";

            if (!string.IsNullOrWhiteSpace(model))
                return $"{model} ({Serial}) [{stateUi}]";

            return $"{Serial} [{stateUi}]";
        }
    }

    /// <summary>
    /// This is an exact, case-sensitive comparison, unlike TranslateStateForUi, which trims and
    /// lowercases first.
    /// </summary>
    public bool IsReady => State == "device";

    // ==== Auxiliares ====

    public static string TranslateStateForUi(string state)
    {
        if (string.IsNullOrWhiteSpace(state)) return "desconhecido";
        // Unlisted states are returned trimmed but keep their original casing.
        return state.Trim().ToLowerInvariant() switch
        {
            "device" => "dispositivo",
            "unauthorized" => "não autorizado",
            "authorizing" => "autorizando",
            "offline" => "offline",
            "recovery" => "recovery",
            "sideload" => "sideload",
            "bootloader" => "bootloader",
            _ => state.Trim()
        };
    }

    internal static string? TryParseToken(string desc, string prefix)
    {
        if (string.IsNullOrWhiteSpace(desc)) return null;
        if (string.IsNullOrWhiteSpace(prefix)) return null;

        // Returns the rest of the first token whose prefix matches case-insensitively, so
        // "model:Pixel_7" gives "Pixel_7". A bare "model:" gives an empty string, which Sanitize
        // then turns into null.
        foreach (var tok in desc.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (tok.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return tok.Substring(prefix.Length);
        }
        return null;
    }

    internal static string? Sanitize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;

        var t = s.Trim();

        // Trata tokens "vazios" como se fossem null
        if (t.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (t.Equals("unknown", StringComparison.OrdinalIgnoreCase)) return null;
        if (t.Equals("<unknown>", StringComparison.OrdinalIgnoreCase)) return null;

        // Alguns dispositivos retornam com aspas, ex.: device:"Galaxy_Z_TriFold"
        if (t.Length >= 2 && t.StartsWith('\"') && t.EndsWith('\"'))
            t = t.Substring(1, t.Length - 2).Trim();

        // Se após limpar virou string vazia, retorna null
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }
}
