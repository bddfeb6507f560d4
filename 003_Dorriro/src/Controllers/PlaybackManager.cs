/*
 * Prepares one project scene for playback by setting up the effects engine first and then the
 * timeline. PreparePlayback is the entry point. It points face playback at the scene's recording,
 * applies the scene's script, then rebuilds the timeline with one trimmed clip and leaves the
 * graph paused at the beginning. The timeline builder and engine come from the constructor and are
 * shared by every call. Exceptions from the engine step are logged and swallowed, while exceptions
 * from the timeline step reach the caller.
 */
using System;
using SeldaDex;   // for ProjectScene

using DorriRo_SDK;    // for Logger

using FXCoreNET;
using MediaCoreNET;

namespace Dorriro.Controllers
{
    public class PlaybackManager
    {
        TimelineBuilderNET timelineBuilder;
        FXEngine engine;
      
        public PlaybackManager(TimelineBuilderNET timelineBuilder, FXEngine engine)
        {
            this.timelineBuilder = timelineBuilder;
            this.engine = engine;
        }

        private void PreparePlaybackGraph(ProjectScene scene)
        {
                Logger.Instance.Log("PreparePlaybackGraph");
                // Clearing every track and adding one video and one audio track means each call
                // starts from the same empty layout, so repeated preparations do not stack clips.
                timelineBuilder.RemoveAllTracks();
                timelineBuilder.AddVideoTrack();
                timelineBuilder.AddAudioTrack();

                // The playable length is the video length with both trims removed. For example, a
                // 20 s video with TrimStart 2 and TrimEnd 3 gives 15 s. The audio duration is only
                // logged.
                double duration = scene.ClipInfo.VideoDuration- scene.TrimStart - scene.TrimEnd;
                Logger.Instance.Log("Adding clip: " + scene.ClipInfo.VideoDuration + " " + scene.ClipInfo.AudioDuration + " duration: " + duration);

            // TrimStart and the computed duration are passed together, so the clip on the timeline
            // covers only the untrimmed part of the source.
            timelineBuilder.AddClip(scene.ClipInfo, scene.TrimStart, duration, 0.0, true, true);
                Logger.Instance.Log("Clip added");
                // The graph is rebuilt after the clip is added and only then seeked, so the seek
                // applies to the new clip.
                timelineBuilder.RebuildGraph();
                Logger.Instance.Log("Graph rebuilt");
                timelineBuilder.SeekToBegin();
                Logger.Instance.Log("SeekToBegin");

        }

        public void ApplyScriptletForPlayback(ProjectScene scene)
        {
            // This assignment sits outside the try block, so an exception here reaches the caller
            // instead of being logged.
            engine.FacePlayback.Path = scene.FacePath;

            try
            {
                engine.ApplyScriptlet(scene.Scene.ScriptID);

                // The face effect's start time is set to the clip's trim start, so the face
                // recording lines up with the trimmed video.
                engine.FacePlayback.EffectStartTime = scene.TrimStart;
                engine.EnableFacePlaybackMode(true);
                engine.SetPropValue("manualClock", 1);
                engine.SetPropValue("resetTime", 1);
                //To remove face pin during playback
                FXLayer layer = engine.FindLayer("face");
                if (layer != null)
                {
                    layer.SetPropValue("selected", 0);
                }

                // Called inside the try block, so any failure while reading or writing the face
                // layer's properties is logged instead of thrown.
                SetFaceDefaultSizePos(scene.Scene);
            }
            catch (Exception exp)
            {
                Logger.Instance.Log(exp.ToString());
            }
        }

        public void SetFaceDefaultSizePos(SeldaDex.Scene scene)
        {
            // Used to enforce layer default values. For example we want to set size to a good value if the 
            // piece doesn't have default size properties defined, or face user mask to hide face pin 
            // if the pin is not defined
            FXLayer faceLayer = engine.FindLayer("face");
            if (faceLayer != null)
            {
                // The cast unboxes the property value and only works when the value is an Int32. A
                // value of 0 is treated as no pin defined.
                Int32 pin = (Int32)faceLayer.GetPropValue("pin");
                if (pin == 0)
                {
                    Logger.Instance.Log("pinning not defined! Use default Size Pos");
                    // Only the first character position is used. With an empty list nothing is
                    // written and pin stays 0.
                    if (scene.CharactersPos.Count > 0)
                    {
                        CharacterPosition spos = scene.CharactersPos[0];
                        faceLayer.SetPropValue("pin", 1);
                        faceLayer.SetPropValue("sx", 0.5);
                        faceLayer.SetPropValue("sy", 0.5);
                        faceLayer.SetPropValue("dx", spos.X);
                        faceLayer.SetPropValue("dy", spos.Y);
                        faceLayer.SetPropValue("height", spos.Size);
                        faceLayer.SetPropValue("strength", 0.5);
                    }
                }
            }
        }

        public void PreparePlayback(ProjectScene scene)
        {
            Logger.Instance.Log("PreparePlayback");

            // The scriptlet is applied before the graph is built, so the engine is configured
            // before the timeline is rebuilt and paused.
            ApplyScriptletForPlayback(scene);

            PreparePlaybackGraph(scene);
            Logger.Instance.Log("Graph prepared");

            // Pausing after the seek leaves the graph stopped on the first frame instead of
            // running.
            timelineBuilder.PauseGraphAndWait();
            Logger.Instance.Log("Graph refreshed");
        }
    }
}
