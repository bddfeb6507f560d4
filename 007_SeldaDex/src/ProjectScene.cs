/*
 * Holds one scene of a project: its clip, data and thumbnail file paths, recorded clip info, trim
 * points, a face path and an expression label. The constructor that takes a project and a scene
 * builds every path from the project folder plus a two-digit scene number, and loads the thumbnail
 * only if its PNG already exists. Name follows the attached Scene once one is set. Expression
 * wraps the stored text in parentheses on read and strips them on write.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace SeldaDex
{
    public class ProjectScene : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        Scene scene;
        string name;
        string thumbFileName;
        BitmapSource thumbnail;

        /// <summary>
        /// None of this class's own setters call this, so callers must raise change notifications
        /// themselves.
        /// </summary>
        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }
        // Name of the container file *.wmv
        public String OutputFileName { get; set; }

        // Data File Name: contains information about the scene. *.xml
        public String DataFileName { get; set; }

        public String ThumbFileName
        {
            get
            {
                return thumbFileName;
            }
            set
            {
                thumbFileName = value;
            }
        }

        public BitmapSource Thumbnail
        {
            get
            {
                return thumbnail;
            }
            set
            {
                thumbnail = value;
            }
        }

        /// <summary>
        /// While a Scene is attached its name wins, so a value assigned here is stored but not
        /// returned until Scene is null.
        /// </summary>
        public String Name
        {
            get
            {
                if (scene != null)
                {
                    return scene.Name;
                }
                else
                {
                    return name;
                }
            }
            set
            {
                name = value;
            }
        }

        public Scene Scene
        {
            get
            {
                return scene;
            }
            set
            {
                scene = value;
            }
        }

        MediaCoreNET.ClipInfoNET clipInfo = new MediaCoreNET.ClipInfoNET();

        public MediaCoreNET.ClipInfoNET ClipInfo
        {
            get
            {
                return clipInfo;
            }
        }

        /// <summary>
        /// A clip counts as recorded as soon as either the video or the audio duration in the clip
        /// info is above zero.
        /// </summary>
        public bool IsRecorded
        {
            get
            {
                return clipInfo.VideoDuration > 0 || clipInfo.AudioDuration > 0;
            }
        }

        public double TrimStart { get; set; }
        public double TrimEnd { get; set; }
        public double UserTrimStart { get; set; }
        public double UserTrimEnd { get; set; }

        string expression;
        // Expression value
        public string Expression
        {
            // A null or empty value reads as the placeholder "(Expression)"; a stored "Happy"
            // reads as "(Happy)".
            get
            {
                if (expression == null || expression == "")
                {
                    return "(Expression)";
                }
                else
                {
                    return "(" + expression + ")";
                }
            }
            // Value must not be null, because StartsWith is called on it. One outer pair of
            // parentheses is removed and the placeholder maps back to empty, so setting "(Happy)"
            // stores "Happy" and setting "(Expression)" stores "".
            set
            {
                string cleaned = value;
                if (cleaned.StartsWith("(") && cleaned.EndsWith(")"))
                {
                    cleaned = cleaned.Substring(1, cleaned.Length - 2);
                }

                if (cleaned == "Expression")
                {
                    expression = "";
                }
                else
                {
                    expression = cleaned;
                }
            }
        }

        /// <summary>
        /// Returns the stored text without parentheses, which is null until Expression has been
        /// set.
        /// </summary>
        public string ActualExpression
        {
            get
            {
                return expression;
            }
        }

        public DorriroEffects.FacePath FacePath { get; set; }

        public ProjectScene()
        {
            TrimStart = 0;
            TrimEnd = 0;
        }

        public ProjectScene(Project project, Scene scene)
        {
            this.scene = scene;
            // Scene.Index is zero-based and the file number is one-based and padded to two digits:
            // Index 0 gives "01", so the files are 01.xml, 01.wmv and 01.png.
            string index = String.Format("{0:00}", (scene.Index + 1));
            DataFileName = project.ProjectFolder + Project.ClipFolder + index + ".xml";
            OutputFileName = project.ProjectFolder + Project.ClipFolder + index + ".wmv";
            
            thumbFileName = project.ProjectFolder + Project.ClipFolder + index + ".png";
            if (System.IO.File.Exists(thumbFileName))
            {
                thumbnail = ImageUtils.LoadImage(thumbFileName);
            }
        }
    }
}
