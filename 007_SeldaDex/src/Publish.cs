/*
 * Keeps a list of project scenes for publishing, replaced by a new empty list on each call to
 * Update.
 */
using System.Collections.Generic;

namespace SeldaDex
{
    public class Publish
    {
        public List<ProjectScene> Scenes { get; set; }


        /// <summary>
        /// Scenes stays null until the first call.
        /// </summary>
        public void Update(Project project)
        {
            Scenes = new List<ProjectScene>();
        }


        private ProjectScene introScene = new ProjectScene();
        private ProjectScene storyIntroScene = new ProjectScene();
    }
}
