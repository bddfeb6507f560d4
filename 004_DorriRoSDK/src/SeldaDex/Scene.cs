/*
 * Holds one story page or cut scene and fills it from XML. LoadFromNode reads the name, script id,
 * optional music, content text and the characters with their placements, and LoadCutScene reads
 * only a name and a clip path. Characters and CharactersPos are filled in step, so entry i of one
 * goes with entry i of the other.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace SeldaDex
{
    // A page of a story, or a cut scene played after the page with the same Index.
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

        /// <summary>
        /// The first character listed in the scene's XML, or null when the scene has none.
        /// </summary>
        public Character MainCharacter
        {
            get { return Characters.Count > 0 ? Characters[0] : null; }
        }

        /// <summary>
        /// MusicFile starts empty, so a page without a music attribute keeps an empty path. Name,
        /// ScriptID, Content and ClipFile stay null until a Load method sets them.
        /// </summary>
        public Scene(Story story, int number)
        {
            Index = number;
            MusicFile = "";
            Characters = new List<Character>();
            CharactersPos = new List<CharacterPosition>();
        }

        // <scene name script [music]><character name x y size/>...<content/></scene>; the story's
        // Character objects are shared.
        public void LoadFromNode(XElement node, Story story)
        {
            Name = (string)node.Attribute("name");
            // Throws when the script attribute is missing. For example, FileID "fox" and script
            // "p1" give "stories/fox/p1".
            ScriptID = "stories/" + story.FileID + "/" + node.Attribute("script").Value;
            if (node.Attribute("music") != null)
            {
                MusicFile = story.StoryFolder + node.Attribute("music").Value;
            }
            // The two characters backslash and n in the stored text become a real line break. A
            // page without a content element gets an empty string rather than null.
            Content = node.Element("content") != null ? node.Element("content").Value.Replace("\\n", "\n") : "";
            foreach (XElement xchar in node.Elements("character"))
            {
                // Positions are parsed with the invariant culture, so "0.5" reads the same on
                // every machine locale. A missing x, y or size attribute throws out of this
                // method.
                Characters.Add(story.GetCharacterByName(xchar.Attribute("name").Value));
                CharactersPos.Add(new CharacterPosition(
                    double.Parse(xchar.Attribute("x").Value, CultureInfo.InvariantCulture),
                    double.Parse(xchar.Attribute("y").Value, CultureInfo.InvariantCulture),
                    double.Parse(xchar.Attribute("size").Value, CultureInfo.InvariantCulture)));
            }
        }

        // <cutscene name clip/>
        public void LoadCutScene(XElement node, Story story)
        {
            Name = (string)node.Attribute("name");
            ClipFile = story.StoryFolder + node.Attribute("clip").Value;
        }
    }
}
