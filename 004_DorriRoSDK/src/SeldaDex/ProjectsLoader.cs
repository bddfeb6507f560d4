using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SeldaDex
{
    public class ProjectsLoader
    {
        public static IEnumerable<Project> Load(string dir, ListStory stories)
        {
            // One project per subfolder; folders Load returns null for are dropped.
            return Directory.GetDirectories(dir).Select(d => Project.Load(d, stories)).Where(p => p != null).ToList();
        }
    }
}
