using System.Globalization;

namespace PCLimpo.Core
{
    /// <summary>
    /// Traduz os textos da interface. O texto em português é a chave de Strings.Table; fora de um
    /// Windows em português, sai a tradução em inglês (posição 0).
    /// </summary>
    public static class Localization
    {
        public static string T(string pt)
        {
            if (pt == null) return "";
            // The culture is read at each call, so a change of the UI language applies at once.
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt") return pt;
            return Strings.Table.TryGetValue(pt, out var tr) && tr.Length > 0 ? tr[0] : pt;
        }

        public static string T(string pt, params object[] args) => string.Format(T(pt), args);
    }
}
