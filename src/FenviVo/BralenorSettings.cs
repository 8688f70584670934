using System.IO;
using System.Text.Json;

namespace FenviVo;

public sealed class BralenorSettings
{
    public string? LastWifiEndpoint { get; set; }
    public DateTime? LastWifiEndpointSavedAtUtc { get; set; }
    public List<string>? ScreenOffUnsupportedDeviceKeys { get; set; }
}

/// <summary>
/// settings.json em ApplicationData/Bralenor (ao lado da pasta Transfer do TransferPairingStore).
/// </summary>
public static class BralenorSettingsStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static readonly string FilePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bralenor", "settings.json");

    /// <summary>Arquivo ausente ou ilegível dá configurações novas.</summary>
    public static BralenorSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<BralenorSettings>(File.ReadAllText(FilePath), JsonOpts) ?? new BralenorSettings();
        }
        catch
        {
        }
        return new BralenorSettings();
    }

    /// <summary>Melhor-esforço: falha de disco não derruba o fluxo que salvou.</summary>
    public static void Save(BralenorSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOpts));
        }
        catch
        {
        }
    }
}
