using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace SeldaDex
{
	public partial class Story
	{
		// Loading child file, where the data is stored as an element
		public static Story Load(XElement node, String storiesFolder)
		{
			// Returns null when the story file or its thumbnail is missing. The file attribute is
			// required, and storiesFolder is joined by plain concatenation, so it must end with a
			// separator.
			Story story = new Story();

			String fnm = node.Attribute("file").Value;
			var xmlFileName = storiesFolder + fnm;

			if (!File.Exists(xmlFileName))
			{
				Trace.Write("File does not exists: " + xmlFileName);
				return null;
			}

			// Url derives FileName, FileID, StoryFolder and a .png ThumbFile beside the story file.
			story.Url = xmlFileName;

			if (node.Attribute("image") != null)
			{
				story.ThumbFile = storiesFolder + node.Attribute("image").Value;
			}

			if (!File.Exists(story.ThumbFile))
			{
				Trace.Write("File does not exists: " + story.ThumbFile);
				return null;
			}

            story.Thumbnail = ImageUtils.LoadImage(story.ThumbFile);
			
			story.LoadXML(XDocument.Load(xmlFileName));
			return story;
		}

		/// <summary>
		/// Loads the retold file like any story and links it to baseStory. Its scenes and
		/// characters come later from LoadRetoldDetails.
		/// </summary>
		public static Story LoadRetold(XElement node, String storiesFolder, Story baseStory)
		{
			Story retoldStory = Story.Load(node, storiesFolder);
			retoldStory.IsRetold = true;
			retoldStory.BaseStory = baseStory;
			return retoldStory;
		}
	}
}
