using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace SeldaDex
{
    /// <summary>
    /// One page of a story, or a cut scene (a clip played after the page with the same Index).
    /// Characters and CharactersPos are parallel lists; the first character is the one read.
    /// </summary>
    public class Scene
    {
        public int Index { get; private set; }
        public string Name { get; set; }
        public string ScriptID { get; set; }
        public string Content { get; set; }
        public string ClipFile { get; set; }
        public string MusicFile { get; set; }
        public List<Character> Characters { get; set; }
        public List<CharacterPosition> CharactersPos { get; set; }

        public Character MainCharacter
        {
            get { return Characters.Count > 0 ? Characters[0] : null; }
        }

        public Scene(Story story, int number)
        {
            Index = number;
            MusicFile = "";
            Characters = new List<Character>();
            CharactersPos = new List<CharacterPosition>();
        }

        /// <summary>
        /// Reads &lt;scene name script [music]&gt; with &lt;character name x y size/&gt; children and
        /// &lt;content&gt;. Character names must be the story's, so scenes share its Character objects.
        /// </summary>
        public void LoadFromNode(XElement node, Story story)
        {
            Name = (string)node.Attribute("name");
            ScriptID = "stories/" + story.FileID + "/" + node.Attribute("script").Value;
            if (node.Attribute("music") != null)
            {
                MusicFile = story.StoryFolder + node.Attribute("music").Value;
            }
            Content = node.Element("content") != null ? node.Element("content").Value.Replace("\\n", "\n") : "";
            foreach (XElement xchar in node.Elements("character"))
            {
                Characters.Add(story.GetCharacterByName(xchar.Attribute("name").Value));
                CharactersPos.Add(new CharacterPosition(
                    double.Parse(xchar.Attribute("x").Value, CultureInfo.InvariantCulture),
                    double.Parse(xchar.Attribute("y").Value, CultureInfo.InvariantCulture),
                    double.Parse(xchar.Attribute("size").Value, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Reads &lt;cutscene name clip/&gt;; the clip is relative to the story folder.
        /// </summary>
        public void LoadCutScene(XElement node, Story story)
        {
            Name = (string)node.Attribute("name");
            ClipFile = story.StoryFolder + node.Attribute("clip").Value;
        }
    }
}
