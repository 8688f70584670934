namespace FenviVo;

public static class Profiles
{
    /// <summary>
    /// Perfil de espelhamento; o ComboBox mostra o Name (ToString). Ids com prefixo "wifi-" são
    /// do transporte Wi-Fi.
    /// </summary>
    public sealed record Profile(string Id, string Name, string VideoCodec, string VideoBitRate, int MaxSize, int MaxFps)
    {
        public override string ToString() => Name;
    }

    public static IReadOnlyList<Profile> All { get; } = new[]
    {
        new Profile("high", "USB — Alta (H.265)", "h265", "16M", 1920, 60),
        new Profile("low", "USB — Leve (H.264)", "h264", "4M", 1280, 30),
        new Profile("wifi-high", "Wi-Fi — Alta (H.265)", "h265", "8M", 1600, 60),
        new Profile("wifi-low", "Wi-Fi — Leve (H.264)", "h264", "2M", 1024, 30),
    };

    /// <summary>Opções do scrcpy 2 para o perfil; o override troca só o codec.</summary>
    public static string[] ToScrcpyArgs(Profile profile, string serial, string? videoCodecOverride = null) => new[]
    {
        "--serial=" + serial,
        "--video-codec=" + (videoCodecOverride ?? profile.VideoCodec),
        "--video-bit-rate=" + profile.VideoBitRate,
        "--max-size=" + profile.MaxSize,
        "--max-fps=" + profile.MaxFps,
    };
}
