/*
 * Tests SeldaDex's Localize and TextUtils. Pack writes tab-separated text/translation lines to a
 * temp file. Localize.Instance is a shared singleton holding packs by language name. The tests
 * show that lines starting with # give no translation, that a missing pack makes Translate return
 * its input, and that word counting handles Chinese text with parenthesised pinyin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SeldaDex;
using Xunit;

namespace Dorriro.Tests
{
    public class SdkTests
    {
        static string Pack(string text)
        {
            string file = Path.Combine(Path.GetTempPath(), "strings" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, text);
            return file;
        }

        // App loads the shipped packs from BaseDirectory + "Localize\\strings.<lang>.txt".
        static SdkTests()
        {
            TestHost.EndBaseDirectoryWithSeparator();
        }

        [Fact]
        public void LocalizeLoadsAShippedPackAndTranslates()
        {
            Localize.Instance.LoadPack("fr-FR",
                AppDomain.CurrentDomain.BaseDirectory + "Localize\\strings.fr-FR.txt");
            Assert.Equal("Ajouter un acteur", Localize.Instance.Translate("Add Actor", "fr-FR"));
        }

        [Fact]
        public void LocalizeFallsBackToTheText()
        {
            Localize.Instance.LoadPack("nl-NL", Pack("Next\tVolgende\n#Cancel\tAnnuleren\n"));
            Localize.Instance.LoadPack("de-DE", Path.Combine(Path.GetTempPath(), "missing" + Guid.NewGuid().ToString("N") + ".txt"));
            // "Cancel" only appears on the #-prefixed line, so it stays untranslated.
            Assert.Equal("Cancel", Localize.Instance.Translate("Cancel", "nl-NL"));
            // The de-DE pack file does not exist, so the text comes back unchanged.
            Assert.Equal("Next", Localize.Instance.Translate("Next", "de-DE"));
            Assert.Equal("#Cancel", Localize.Instance.Translate("#Cancel", "nl-NL"));
        }

        [Fact]
        public void TextUtilsCountsTheWordsOfAStoryText()
        {
            // The five words are Bear, said, Hello, little and Fox, and the quotes and punctuation
            // are not counted.
            Assert.Equal(5, TextUtils.CountWords("Bear said: \"Hello, little Fox!\"", false));
            List<string> pinyins;
            Assert.Equal("你好，熊!", TextUtils.ExtractChineseWords("你(nǐ)好(hǎo)，熊!", out pinyins));
            // There is one entry per extracted character (你, 好, ，, 熊, !), holding the pinyin that
            // followed it or an empty string.
            Assert.Equal(new[] { "nǐ", "hǎo", "", "", "" }, pinyins);
            Assert.Equal(5, TextUtils.CountWords("你(nǐ)好(hǎo)，\n熊!", true));
        }
    }
}
