using System.Collections.Generic;

namespace SeldaDex
{
    /**
     * Utility tools for handling story text 
     */
    public class TextUtils
    {
        // format of newText:   Hello (Nǐ hǎo), Friendsー as sound comes up (niǎo).
        // translate newText into oldText and array of pinyin. 
        public static string ExtractChineseWords(string content, out List<string> pinyins)
        {
            // Each kept character adds one entry, the bracketed text right after it or "". For
            // example "你(nǐ)好" gives "你好" with ["nǐ", ""]. An unclosed '(' drops the rest.
            pinyins = new List<string>();
            string newText = "";
            int i = 0;
            bool InPinyin = false;
            string pinyin = "";
            while(i < content.Length)
            {
                if(content[i] == '(') 
                { InPinyin = true; pinyin = ""; }
                else if(content[i] == ')') 
                { InPinyin = false; pinyins.Add(pinyin); pinyin = ""; }
                else if(InPinyin) pinyin += content[i];
                else
                {
                    newText += content[i];
                    if(i + 1 < content.Length && content[i + 1] == '(') { }
                    else pinyins.Add("");
                }
                i++;
            }
            return newText;
        }

        public static int CountWords(string content, bool isChinese)
        {
            if(isChinese) {
                System.Collections.Generic.List<string> pinyins;
                string newText = ExtractChineseWords(content, out pinyins);
                // Spaces and punctuation count as characters, and only pinyin and newlines are
                // removed. For example "你(nǐ)好\n" counts 2.
                newText = newText.Replace("\n", "");
                return newText.Length;
            }
            // Only non-empty pieces count. Tabs and newlines are not separators, so "a\nb" counts
            // as one word.
            string[] result = content.Split(new []{' ', ':', ';', ',', '.', '?', '!', '\"', '(', ')' });
            int count = 0;
            foreach(string elem in result)
            {
                if(elem != "") count++;
            }
            return count;
        }

        public static int CountWords(Story story)
        {
            int count = 0;
            foreach(Scene scene in story.Scenes) {
                count += CountWords(scene.Content, story.IsChinese);
            }
            return count;
        }

        /**
         * Returns the directory name. Assumes that there is a triple slash in url names. 
         * Return filePath if the file name contains no directory name. 
         */
        public static string GetDirName(string filePath)
        {
            int backIndex = filePath.LastIndexOf('/');
            int backIndex2 = filePath.LastIndexOf('\\');
            // The later separator wins, so mixed paths work, and the result keeps it: "C:\a/b.txt"
            // gives "C:\a/".
            if(backIndex2 > backIndex) backIndex = backIndex2;
            if(backIndex >= 0) return filePath.Substring(0, backIndex + 1);
            return filePath;
        }

        public static string StripExtension(string uri)
        {
            int ppos = uri.LastIndexOf('.');
            // A name whose only dot is the first character, like ".cfg", is returned unchanged,
            // and so is a path whose last dot is in a folder or host name.
            if(ppos > 0 && ppos > uri.LastIndexOfAny(new[] { '/', '\\' })) return uri.Substring(0, ppos);
            return uri;
        }
    }
}
