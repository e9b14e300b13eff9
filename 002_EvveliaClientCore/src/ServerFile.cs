namespace Evvelia.ClientCore;

/// <summary>
/// Sunucu adresi dosyası (<c>sunucu.cfg</c>) okuyucusu. Biçim: <c>server=http://127.0.0.1:7777</c>;
/// boş satırlar ve <c>#</c>, <c>;</c>, <c>[</c> ile başlayan satırlar atlanır.
/// </summary>
public static class ServerFile
{
    public const string FileName = "sunucu.cfg";

    /// <summary>Metindeki ilk <c>server=</c> satırının değerini alır; tırnaklar ve sondaki <c>/</c> atılır.
    /// Değer yoksa ya da mutlak bir <c>http</c>/<c>https</c> adresi değilse null döner.</summary>
    public static string? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Splitting on '\n' and then trimming handles both LF and CRLF line endings.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim().TrimStart('\uFEFF'); // UTF-8 BOM'lu gelen
            if (line.Length == 0 || line[0] is '#' or ';' or '[') continue;
            int sep = line.IndexOf('=');
            // Only the first server= line counts; an invalid value there returns null instead of
            // looking at later lines.
            if (sep <= 0 || !line[..sep].Trim().Equals("server", StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(sep + 1)..].Trim().Trim('"', '\'').Trim().TrimEnd('/');
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                   && uri.Scheme is "http" or "https"
                ? value : null;
        }
        return null;
    }

    /// <summary>Dosya yoksa veya okunamazsa null döner.</summary>
    public static string? Read(string path)
    {
        // A missing file, an I/O failure or a permission failure all give the same null as a file
        // without a valid address.
        try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
