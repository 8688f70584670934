/*
 * Builds the folder and file paths where received files are stored, under a fixed folder in the
 * user's Downloads directory, creating directories as it goes. A category name from outside is
 * mapped by alias or filtered to a single folder name. A display name is reduced to a bare file
 * name before use. ResolveFinalPath picks a name not yet present in the category folder, and
 * CreateIncomingTempPath gives a unique .part path in that category's .incoming subfolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace FenviVo.Transfer
{
    public static class TransferInbox
    {
        private static readonly string _root =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Bralenor", "Inbox");

        /// <summary>
        /// Each read creates the root if it is missing.
        /// </summary>
        public static string RootPath
        {
            get
            {
                Directory.CreateDirectory(_root);
                return _root;
            }
        }

        public static void EnsureAllDirs()
        {
            _ = RootPath;

            // NormalizeCategoryFolder returns each of these five names unchanged, so these folders
            // match the mapped categories.
            var cats = new[] { "Documentos", "Imagens", "Áudios", "Vídeos", "Outros" };
            foreach (var c in cats)
            {
                var dir = ResolveCategoryPath(c);
                Directory.CreateDirectory(Path.Combine(dir, ".incoming"));
            }
        }

        public static string NormalizeCategoryFolder(string category)
        {
            var c = (category ?? "").Trim();
            if (string.IsNullOrWhiteSpace(c)) return "Outros";

            // mapeamento “bonito” para o que existe na UI
            var lc = c.ToLowerInvariant();
            // Aliases compare case-insensitively, so "Fotos" and "IMAGES" both map to Imagens.
            if (lc is "image" or "images" or "foto" or "fotos") return "Imagens";
            if (lc is "video" or "videos" or "vídeo" or "vídeos") return "Vídeos";
            if (lc is "audio" or "audios" or "áudio" or "áudios") return "Áudios";
            if (lc is "doc" or "docs" or "documento" or "documentos") return "Documentos";

            // NÃO remove ponto solto (evita virar ".")
            var sb = new StringBuilder(c.Length);
            foreach (var ch in c)
            {
                // Only letters, digits, space, underscore, hyphen and dot are kept, which drops
                // path separators: "a/b:c" becomes "abc".
                if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '_' || ch == '-' || ch == '.')
                    sb.Append(ch);
            }

            var safe = sb.ToString().Trim();
            if (safe.Length == 0) safe = "Outros";
            // Trimmed again in case the 40-character cut ends on a space.
            if (safe.Length > 40) safe = safe[..40].Trim();
            // Um nome só de pontos e espaços ("." ou "..") apontaria para a raiz do Inbox ou para fora dela.
            if (safe.Trim('.', ' ').Length == 0) safe = "Outros";
            return safe;
        }

        public static string ResolveCategoryPath(string categoryFolder)
        {
            var folder = NormalizeCategoryFolder(categoryFolder);
            var path = Path.Combine(RootPath, folder);
            Directory.CreateDirectory(path);
            return path;
        }

        public static string ResolveFinalPath(string categoryFolder, string displayName)
        {
            var categoryPath = ResolveCategoryPath(categoryFolder);

            // SanitizeFileName returns an empty string when every character is invalid, hence this
            // fallback.
            var name = SanitizeFileName(displayName);
            if (string.IsNullOrWhiteSpace(name)) name = "arquivo";

            var baseName = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);

            baseName = TrimMax(baseName, 120);
            ext = TrimMax(ext, 16);

            var candidate = Path.Combine(categoryPath, baseName + ext);
            if (!File.Exists(candidate)) return candidate;

            // If "report.pdf" exists, this tries "report (2).pdf", then "report (3).pdf", and so
            // on up to 9999. After that it uses 8 hex characters from a new GUID.
            for (int i = 2; i < 10000; i++)
            {
                var c2 = $"{baseName} ({i}){ext}";
                var p2 = Path.Combine(categoryPath, c2);
                if (!File.Exists(p2)) return p2;
            }

            var rand = Guid.NewGuid().ToString("N")[..8];
            return Path.Combine(categoryPath, $"{baseName}-{rand}{ext}");
        }

        public static string CreateIncomingTempPath(string categoryFolder, string displayName)
        {
            var categoryPath = ResolveCategoryPath(categoryFolder);
            var incoming = Path.Combine(categoryPath, ".incoming");
            Directory.CreateDirectory(incoming);

            var name = SanitizeFileName(displayName);
            if (string.IsNullOrWhiteSpace(name)) name = "arquivo";

            var ext = Path.GetExtension(name);
            ext = TrimMax(ext, 16);

            // Only the display name's extension is kept. The rest is a UTC timestamp and 8 hex
            // characters from a new GUID, followed by ".part".
            var part = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}{ext}.part";
            return Path.Combine(incoming, part);
        }

        private static string SanitizeFileName(string name)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) return "arquivo";

            // Drops any directory part, so "../x/a.txt" becomes "a.txt".
            n = Path.GetFileName(n);

            var invalid = Path.GetInvalidFileNameChars();
            // Which characters count as invalid depends on the platform.
            var cleaned = new string(n.Where(ch => !invalid.Contains(ch)).ToArray()).Trim();

            if (cleaned == "." || cleaned == "..")
                cleaned = "arquivo";

            if (cleaned.Length > 160)
                cleaned = cleaned[..160].Trim();

            return cleaned;
        }

        private static string TrimMax(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length <= max ? s : s[..max];
        }
    }
}
