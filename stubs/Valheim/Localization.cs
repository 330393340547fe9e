// Stand-in for the game (Valheim): translation table for $tokens (the stand-in has no language files; unknown tokens show as [token]).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => TranslateSingleId(m.Groups[1].Value));
    }

    internal void StandInAddWord(string key, string value) { if (!m_translations.ContainsKey(key)) m_translations[key] = value; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private string TranslateSingleId(string locaId) => m_translations.TryGetValue(locaId, out string s) ? s : "[" + locaId + "]";
}
