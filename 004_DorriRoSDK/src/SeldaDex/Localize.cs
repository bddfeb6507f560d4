using System.Collections.Generic;
using System.IO;

namespace SeldaDex
{
    // A pack has one "English text<TAB>translation" per line; \n is a line break, # a comment.
    public class Localize
    {
        private static Localize instance;
        public static Localize Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Localize();
                }
                return instance;
            }
        }

        private Dictionary<string, Dictionary<string, string>> packs = new Dictionary<string, Dictionary<string, string>>();

        public void LoadPack(string lang, string file)
        {
            if (!File.Exists(file))
            {
                return;
            }
            Dictionary<string, string> pack = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int tab = line.IndexOf('\t');
                // Lines with no tab, a tab first (empty key) or a leading # are skipped; a
                // repeated key keeps its last translation.
                if (tab > 0 && !line.StartsWith("#"))
                {
                    // A literal backslash-n in the key or the translation becomes a real line
                    // break in both.
                    pack[line.Substring(0, tab).Replace("\\n", "\n")] = line.Substring(tab + 1).Replace("\\n", "\n");
                }
            }
            // Loading a language again replaces its whole pack; a missing file leaves the earlier
            // pack in place.
            packs[lang] = pack;
        }

        public string Translate(string text, string lang)
        {
            Dictionary<string, string> pack;
            string translated;
            // Text with no translation comes back unchanged; null comes back null.
            if (text != null && lang != null && packs.TryGetValue(lang, out pack) && pack.TryGetValue(text, out translated))
            {
                return translated;
            }
            return text;
        }

        // The same rules as Story.IsChinese, IsTamil and IsMalay.
        public bool IsChinese(string lang)
        {
            // Matches "zh", "zh-CN" and "zh-TW".
            return lang.StartsWith("zh");
        }

        public bool IsTamil(string lang)
        {
            return lang == "ta";
        }

        public bool IsMalay(string lang)
        {
            return lang == "ms-MY" || lang == "ms";
        }
    }
}
