using System;
using System.Windows.Media.Imaging;

namespace SeldaDex
{
    // Pages the program makes (dedication, credits, reflection, closing) get a still black picture.
    public class PublishScene
    {
        public SceneType Type { get; private set; }
        public ProjectScene ProjectScene { get; private set; }
        public string Name { get; private set; }
        public double StartTime { get; set; }
        public double ScaleTime { get; set; }
        public BitmapSource Thumbnail { get; set; }

        public PublishScene(ProjectScene ps, SceneType type, Story story)
        {
            Type = type;
            // A generated page is named after its type, such as Credits.
            Name = ps != null ? ps.Name : type.ToString();
            // The black picture is taken from the program's folder.
            ProjectScene = ps ?? Project.CreateProjectScene(AppDomain.CurrentDomain.BaseDirectory + "black.jpg", Name);
            // Generated pages keep a null Thumbnail.
            if (ps != null)
            {
                Thumbnail = ps.Thumbnail;
            }
        }
    }
}
