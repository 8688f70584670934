using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FenviVo;

public sealed record ResolvedTool(string Path, bool IsBundled, string Sha256Hex);

public static class ToolLocator
{
    /// <summary>
    /// Usa o primeiro candidato (relativo a AppContext.BaseDirectory) cujo SHA-256 bate com o
    /// esperado; só com allowPathFallback procura toolFileName no PATH, com a mesma checagem.
    /// Sem nenhum, lança dizendo se havia arquivo com outro hash.
    /// </summary>
    public static async Task<ResolvedTool> ResolveRequiredAsync(
        string toolFileName,
        string[] relativeCandidates,
        string expectedSha256Hex,
        bool allowPathFallback)
    {
        string? mismatch = null;

        async Task<ResolvedTool?> TryFileAsync(string path, bool bundled)
        {
            if (!File.Exists(path)) return null;
            await using var fs = File.OpenRead(path);
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(fs).ConfigureAwait(false));
            if (string.Equals(sha, expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase))
                return new ResolvedTool(path, bundled, sha);
            mismatch ??= path;
            return null;
        }

        foreach (var rel in relativeCandidates)
        {
            // Candidatos vêm com '\' (Windows); normaliza para o separador da plataforma.
            var path = Path.Combine(AppContext.BaseDirectory, rel.Replace('\\', Path.DirectorySeparatorChar));
            if (await TryFileAsync(path, bundled: true).ConfigureAwait(false) is { } found)
                return found;
        }

        if (allowPathFallback)
        {
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var dir in dirs)
            {
                if (await TryFileAsync(Path.Combine(dir, toolFileName), bundled: false).ConfigureAwait(false) is { } found)
                    return found;
            }
        }

        throw new FileNotFoundException(mismatch is null
            ? $"Ferramenta {toolFileName} não encontrada."
            : $"Ferramenta {toolFileName} encontrada em {mismatch}, mas com SHA-256 diferente do esperado.");
    }
}
