/*
 * Connects a scene to the effects engine and the media graph for a live preview, and copies face
 * pinning back into a project scene for playback. Both operations work on the engine's layer named
 * "face" and its "pin", "dx", "dy" and "height" properties. StartPreview can seed those properties
 * from the scene's first character position. SetDefaultPinningForPlayback later reads them
 * whenever pin is above zero.
 */
namespace Dorriro.Controllers
{
    using MediaCoreNET;
    using SeldaDex;
    using FXCoreNET;
    using System;
    using System.Diagnostics;

    public class RecordManager
    {
        GraphBuilderNET graphBuilder;
        FXEngine engine;

        public RecordManager(GraphBuilderNET graphBuilder, FXEngine engine)
        {
            this.graphBuilder = graphBuilder;
            this.engine = engine;
        }

        /// <summary>
        /// Seeds pinning only when the face layer exists, its pin is 0 and the scene has at least
        /// one character position; otherwise the layer is left as it is. For example, a first
        /// position of X 0.3, Y 0.4 and Size 0.2 gives pin 1, sx and sy 0.5, dx 0.3, dy 0.4, height
        /// 0.2 and strength 0.5.
        /// </summary>
        private void SetFaceDefaultSizePos(Scene scene)
        {
            var placeholderLayer = engine.FindLayer("face");
            if (placeholderLayer != null)
            {
                int pin = (int)placeholderLayer.GetPropValue("pin");
                if (pin == 0)
                {
                    Trace.WriteLine("pinning not defined! Use default Size Pos");
                    if (scene.CharactersPos.Count > 0)
                    {
                        CharacterPosition pos = scene.CharactersPos[0];
                        placeholderLayer.SetPropValue("pin", 1);
                        placeholderLayer.SetPropValue("sx", 0.5);
                        placeholderLayer.SetPropValue("sy", 0.5);
                        placeholderLayer.SetPropValue("dx", pos.X);
                        placeholderLayer.SetPropValue("dy", pos.Y);
                        placeholderLayer.SetPropValue("height", pos.Size);
                        placeholderLayer.SetPropValue("strength", 0.5);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here: the clock is reset and the scene's scriptlet applied before pinning
        /// is seeded, so the pin check sees the layer state the scriptlet leaves. The source size
        /// is set before the graph runs.
        /// </summary>
        public void StartPreview(Scene scene)
        {
            try
            {
                Trace.WriteLine("StartPreview " + scene.Index);
                engine.SetPropValue("manualClock", 0);
                engine.ApplyScriptlet(scene.ScriptID);
                engine.EnableFacePlaybackMode(false);
                SetFaceDefaultSizePos(scene);
                App app = (App)System.Windows.Application.Current;
                app.Engine.SetSourceSize(app.WebcamWidth, app.WebcamHeight);
                graphBuilder.RunGraph();
                Trace.WriteLine("StartPreview done");
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Trace.WriteLine(e.ToString());
                MyDialog dialog = new MyDialog(e.Message, "Preview Error", System.Windows.MessageBoxButton.OK);
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Only dx, dy and height reach the scene's face path; sx and sy are read but appear only
        /// in the trace. A missing layer, a pin of 0 or below, or a failed property cast leaves the
        /// scene unchanged.
        /// </summary>
        public void SetDefaultPinningForPlayback(ProjectScene scene)
        {
            try
            {
                var placeholderLayer = engine.FindLayer("face");
                if (placeholderLayer != null)
                {
                    int pin = (int)placeholderLayer.GetPropValue("pin");
                    if (pin > 0)
                    {
                        double sx = (double)placeholderLayer.GetPropValue("sx");
                        double sy = (double)placeholderLayer.GetPropValue("sy");
                        double dx = (double)placeholderLayer.GetPropValue("dx");
                        double dy = (double)placeholderLayer.GetPropValue("dy");
                        double height = (double)placeholderLayer.GetPropValue("height");
                        Trace.WriteLine(String.Format("SetDefaultPinning {0} {1} {2} {3} {4}", dx, dy, height, sx, sy));
                        scene.FacePath.SetDefaultPinning(dx, dy, height);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }
    }
}
