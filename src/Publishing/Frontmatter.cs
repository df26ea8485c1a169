using System.Text.RegularExpressions;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>
/// Skill SKILL.md frontmatter ayristiricisi. Publish'te tolerans YOK —
/// beklenmeyen satir exit-4; satiri atlamak kirpik govdeyi gecerli gosterirdi.
/// </summary>
public static class Frontmatter
{
    private static readonly Regex Fence = new Regex(@"^---[ \t]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepted lines: blank, comment, key followed by colon, list item, or indented continuation;
    /// anything else before the closing fence stops the parse.
    /// </summary>
    private static readonly Regex FmLine = new Regex(@"^(?:[ \t]*$|[ \t]*#|[A-Za-z_][A-Za-z0-9_.-]*[ \t]*:|[ \t]*-[ \t]|[ \t]+\S)", RegexOptions.CultureInvariant);
    private static readonly char[] LeadingBlank = new[] { '\r', '\n', '\t', ' ' };

    /// <summary>(frontmatter, govde) ayir. Acilis satir 1'de '---', kapanis sonraki ilk '---'; govde = kapanistan sonraki metin, bastaki CR/LF/tab/bosluk kirpilarak. Aksi halde exit-4.</summary>
    public static (string Frontmatter, string Body) Parse(string fileLabel, string raw)
    {
        // Splits only on LF; At strips a trailing CR, so offsets still count every byte, for
        // example "---\r" adds 5.
        string[] lines = raw.Split('\n');
        int[] offset = new int[lines.Length + 1];
        // offset[k] is the character position where line k starts; offset[i + 1] is the start of
        // the text after the fence line.
        for (int k = 0; k < lines.Length; k++) offset[k + 1] = offset[k] + lines[k].Length + 1;
        if (!Fence.IsMatch(At(lines, 0)))
            throw new PublishSourceException(fileLabel + ":1: YAML frontmatter (--- ... ---) acilisi yok");
        for (int i = 1; i < lines.Length; i++)
        {
            string t = At(lines, i);
            if (Fence.IsMatch(t))
            {
                // Frontmatter is lines 1 to i-1; an immediately closing fence at i = 1 gives an
                // empty frontmatter.
                string fm = string.Join("\n", Enumerable.Range(1, i - 1).Select(k => At(lines, k)));
                string body = SliceFrom(raw, offset[i + 1]).TrimStart(LeadingBlank);
                return (fm, body);
            }
            // Kapanis aranirken frontmatter satiri olmayan satir: sessiz kirpma yerine exit-4.
            // Bos, yorum, anahtar, girintili ve liste satirlari gecer.
            if (!FmLine.IsMatch(t)) throw new PublishSourceException(TruncationError(fileLabel, raw, lines, offset, i));
        }
        throw new PublishSourceException(fileLabel + ":1: frontmatter kapanis terminatoru ('---') yok — dosya sonuna kadar kapanis bulunamadi");
    }

    /// <summary>Kok seviyedeki duz skaler anahtarin degeri; tek/cift tirnak acilir.</summary>
    public static string? Value(string frontmatter, string key)
    {
        // key is inserted into the pattern unescaped and matches only at column zero, so indented
        // keys under another key are not found.
        Match m = Regex.Match(frontmatter, "^" + key + @":[ \t]*(.*)$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        string value = m.Groups[1].Value.Trim();
        // Single quotes undo doubled '' and double quotes undo \"; other escapes stay as written.
        if (value.Length >= 2 && value.StartsWith('\'') && value.EndsWith('\'')) value = value.Substring(1, value.Length - 2).Replace("''", "'");
        else if (value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"')) value = value.Substring(1, value.Length - 2).Replace("\\\"", "\"");
        return value;
    }

    /// <summary>Satir konumlu hata mesaji; sonraki '---' satiri varsa yutulacak ve kalacak bayt sayilarini ekler.</summary>
    private static string TruncationError(string fileLabel, string raw, string[] lines, int[] offset, int i)
    {
        string snippet = At(lines, i).Trim();
        if (snippet.Length > 60) snippet = snippet.Substring(0, 60);
        string head = $"{fileLabel}:{i + 1}: frontmatter kapanis terminatoru ('---') bozuk veya eksik; satir {i + 1} YAML frontmatter satiri degil: \"{snippet}\"";
        for (int k = i + 1; k < lines.Length; k++)
        {
            if (Fence.IsMatch(At(lines, k)))
            {
                // Counts characters from the bad line up to the next fence line; for ASCII text
                // this equals bytes.
                int yutulan = offset[k] - offset[i];
                int govde = SliceFrom(raw, offset[k + 1]).TrimStart(LeadingBlank).Length;
                return $"{head}. Sessiz kirpma engellendi: satir {k + 1} terminator sanilsaydi {yutulan} bayt govde frontmatter'a yutulacak, geriye {govde} bayt kalacakti.";
            }
        }
        return head + ". Dosyada baska '---' satiri da yok — yukleme durdu.";
    }

    private static string At(string[] lines, int i) => lines[i].EndsWith('\r') ? lines[i].Substring(0, lines[i].Length - 1) : lines[i];

    private static string SliceFrom(string s, int start) => start < s.Length ? s.Substring(start) : string.Empty;
}
