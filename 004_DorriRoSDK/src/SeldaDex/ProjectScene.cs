/*
 * Holds one recorded scene of a project: its output video, the .xml and .png paths derived from
 * the video name, clip information, trim values, an expression label and a face path.
 * GenerateThumbnail calls SetupFrameEffect, which applies the scene's scriptlet, switches the
 * engine to face playback of FacePath on a manual clock set to zero and places the face layer. It
 * then reads a frame into ClipInfo, processes and saves it to ThumbFileName, and publishes it
 * through Thumbnail, which raises PropertyChanged.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

using MediaCoreNET;
using FXCoreNET;
using System.ComponentModel;
using System.Windows.Interop;
using System.Diagnostics;
using System.Drawing;

namespace SeldaDex
{
    public class ProjectScene : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// The filename of exported .mp4 file
        /// </summary>
        public string OutputFileName { get; set; }
        /// <summary>
        /// The filename of exported .xml file
        /// </summary>
        public string DataFileName { get; set; }

        private string thumbFileName;
        public string ThumbFileName
        {
            get { return thumbFileName; }
            set { thumbFileName = value; }
        }

        private BitmapSource thumbnail;
        public BitmapSource Thumbnail
        {
            get { return thumbnail; }
            set { thumbnail = value; OnPropertyChanged("Thumbnail"); }
        }

        Scene scene;
        public Scene Scene
        {
            get { return scene; }
            set { scene = value; }
        }

        Project project;

        string name;
        public string Name
        {
            get
            {
                // A linked Scene's name takes precedence, so a stored name is returned only while
                // no Scene is attached.
                if (scene != null)
                    return scene.Name;

                return name;
            }
            set { name = value; }
        }

        MediaCoreNET.ClipInfoNET clipInfo = new MediaCoreNET.ClipInfoNET();
        public MediaCoreNET.ClipInfoNET ClipInfo { get { return clipInfo; } }

        public bool IsRecorded
        {
            get
            {
                // Both tracks must run longer than half a second; a clip with 3.0 s of video and
                // 0.2 s of audio counts as not recorded.
                return ClipInfo.VideoDuration > 0.5 && ClipInfo.AudioDuration > 0.5;
            }
        }

        public double LastFaceTime
        {
            get
            {
                // Returns the key of the entry at the last position; with no faces it returns 0,
                // and FacePath must be set or this throws.
                int n = this.FacePath.Faces.Count;
                if (n > 0)
                    return this.FacePath.Faces.Keys[n - 1];
                return 0;
            }
        }

        public double TrimStart { get; set; }
        public double TrimEnd { get; set; }

        
        /// <summary>
        /// Use the below 2 properties to modify while editing
        /// </summary>
        public double UserTrimStart { get; set; }
        public double UserTrimEnd { get; set; }

        public BitmapSource ActorPhoto
        {
            get
            {
                // Takes the first casting whose character is the scene's main character; this
                // needs the project from the three-argument constructor, because the parameterless
                // one leaves project null.
                var casting = this.project.Castings.Where(c => c.Character == this.Scene.MainCharacter).FirstOrDefault();
                if (casting != null)
                    return casting.Photo;

                return null;
            }
        }
        public string ActorName
        {
            get
            {
                var casting = this.project.Castings.Where(c => c.Character == this.Scene.MainCharacter).FirstOrDefault();
                if (casting != null)
                    return casting.ActorName;
                return null;
            }
        }

        public string Expression
        {
            get
            {
                // The getter always wraps the value in parentheses and shows the placeholder
                // "(Expression)" when it is empty. The setter strips one pair of parentheses and
                // maps the placeholder back to an empty string, so "(smile)" stores "smile" and
                // "(Expression)" stores "", and a value read and written back stays the same.
                if ((expression == null) || (expression == ""))
                {
                    return "(Expression)";
                }
                return "(" + expression + ")";
            }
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
        /// Gives the stored text without parentheses or placeholder; it is null until Expression is
        /// first set.
        /// </summary>
        public string ActualExpression
        {
            get
            {
                return expression;
            }
        }

        private string expression;

        public FacePath FacePath { get; set; }

        public ProjectScene()
        {
            TrimStart = 0;
            TrimEnd = 0;
        }

        public ProjectScene(Project project, Scene scene, string outputFile)
        {
            TrimStart = 0;
            TrimEnd = 0;

            this.scene = scene;
            this.project = project;

            OutputFileName = outputFile;
            // The data and thumbnail paths share the video's name with the extension replaced,
            // e.g. clip.mp4 gives clip.xml and clip.png.
            DataFileName = Path.ChangeExtension(outputFile, ".xml");
            ThumbFileName = Path.ChangeExtension(outputFile, ".png");

            // An existing thumbnail is loaded straight into the field, bypassing the property, so
            // no PropertyChanged is raised during construction.
            if (File.Exists(thumbFileName))
            {
                thumbnail = ImageUtils.LoadImage(thumbFileName);
            } 
        }

        public double GetFirstFaceTime()
        {

            // Returns the time of the first entry at or after TrimStart that has a face, or 0 when
            // none qualifies, which looks the same as a face found at time 0.
            for( int i = 0; i < FacePath.Faces.Count; i++ )
            {
                if (FacePath.Faces.Keys[i] >= TrimStart && FacePath.Faces.Values[i].hasFace  )
                    return FacePath.Faces.Keys[i];
            }
            return 0;
        }

        /// <summary>
        /// Prepares the engine to render this scene and returns the clock time it set, always 0,
        /// which GenerateThumbnail uses as the position of the raw frame to read.
        /// </summary>
        public double SetupFrameEffect(FXEngine engine)
        {
            double time = 0;

            engine.ApplyScriptlet(Scene.ScriptID);
            // Setup Facial Playback
            engine.EnableFacePlaybackMode(true);

            engine.FacePlayback.Path = FacePath;

            // Setup `now` == actual time as not using timer
            engine.SetPropValue("manualClock", 1);
            engine.SetPropValue("now", time);

            SetFaceDefaultSizePos(engine);

            return time;
        }

        public void SetFaceDefaultSizePos(FXEngine engine)
        {
            var FLObj = engine.FindLayer("face");
            if(FLObj != null)
            {
                // pin works as a flag: only while it is 0 and the scene has character positions is
                // the face layer pinned at the first position with half scale, that character's
                // size and strength 0.5; otherwise the layer is left as it is.
                int FaceIsSet = (int)FLObj.GetPropValue("pin");
                    if((FaceIsSet == 0) && (Scene.CharactersPos.Count > 0)) // Face is not set and we have a default face
                    {
                        CharacterPosition CharPos = Scene.CharactersPos[0];
                        FLObj.SetPropValue("pin", 1);
                        FLObj.SetPropValue("sx", 0.5);
                        FLObj.SetPropValue("sy", 0.5);
                        FLObj.SetPropValue("dx", CharPos.X);
                        FLObj.SetPropValue("dy", CharPos.Y);
                        FLObj.SetPropValue("height", CharPos.Size);
                        FLObj.SetPropValue("strength", 0.5);
                    }
            }
        }

        public void FixTrimming()
        {
            if (ClipInfo.VideoDuration > 0)
            {
                // Steps TrimStart down by whole seconds while it lies at or past the video end,
                // e.g. 7.3 with a 5.0 s video becomes 4.3; values below 1 are left alone.
                while (TrimStart >= 1 && TrimStart >= ClipInfo.VideoDuration)
                {
                    TrimStart -= 1;
                }

                // If the two trims leave less than 0.05 s of video, the end trim is dropped: with
                // a 5.0 s clip, TrimStart 3 and TrimEnd 2 give 5 ≥ 4.95, so TrimEnd becomes 0.
                if (TrimStart + TrimEnd >= ClipInfo.VideoDuration - 0.05)
                {
                    TrimEnd = 0;
                }

                Trace.WriteLine(string.Format("Clip video duration {0} audio duration {1} trim {2} - {3}", ClipInfo.VideoDuration, ClipInfo.AudioDuration, TrimStart, TrimEnd));
            }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        public void GenerateThumbnail(FXEngine engine)
        {
            DateTime T0 = DateTime.Now;
            double time = SetupFrameEffect(engine);
            // Load the thumbnail with effects
            if (clipInfo.Frame == null)
            {
                // The raw frame is read from the output file only when ClipInfo holds none yet, so
                // later calls reuse the cached frame.
                Trace.WriteLine("Loading raw frame");
                clipInfo.GetInfo(OutputFileName, true, time);
            }

            if (clipInfo.Frame == null)
            {
                Trace.WriteLine("Probably corrupted file: " + OutputFileName);
                return;
            }

            Bitmap bm = engine.GetProcessedFrame(clipInfo.Frame);
            // Rotating 180 degrees and flipping on X together amount to a vertical flip, applied
            // before the bitmap is saved and shown.
            bm.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);

            bm.Save(ThumbFileName);

            IntPtr hBitmap = bm.GetHbitmap();
            Thumbnail = Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
                   IntPtr.Zero,
                   System.Windows.Int32Rect.Empty,
                   System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(bm.Width, bm.Height));
            // The BitmapSource holds a copy, so the GDI bitmap is released here.
            DeleteObject(hBitmap);
            // Freezing lets the image be read from threads other than the one that created it,
            // such as a UI thread bound to Thumbnail.
            Thumbnail.Freeze();

            Trace.WriteLine("GenerateThumbnail time: " + (DateTime.Now - T0).TotalMilliseconds + " ms");
        }
    }
}
