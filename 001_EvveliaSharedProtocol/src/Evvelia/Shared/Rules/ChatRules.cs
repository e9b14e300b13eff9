using System.Text;

namespace Evvelia.Shared;

/// <summary>Sohbet metni kuralları.</summary>
public static class ChatRules
{
    /// <summary>
    /// Metni temizler: line breaks and tabs become spaces, other control characters are dropped,
    /// and the result is trimmed. "" means the message is dropped; length limits (200 for chat,
    /// 500 for feedback) are checked by the caller afterwards.
    /// </summary>
    public static string Sanitize(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (c is '\n' or '\r' or '\t') sb.Append(' ');
            else if (!char.IsControl(c)) sb.Append(c);
        }
        return sb.ToString().Trim();
    }
}
