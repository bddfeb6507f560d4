/*
 * Turns the current project's publish scenes into a timed video timeline, then into matching
 * effect segments on the FX engine. AddClipsToTimeline rebuilds the tracks and appends one clip
 * per scene through AddClipToTimeline, stamping each scene's StartTime from the running total. It
 * then lays background music in three passes. AddEffectsToTimeline must run after it, because it
 * builds one storyboard segment per scene at those StartTimes and calls ApplySceneEffect to load
 * scriptlets and fill text layers. Casting scenes carry timing from clip to effect through
 * PublishScene.ScaleTime, which is set while clips are built and read when the face effect is set
 * up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SeldaDex;
using Dorriro;

using FXCoreNET;
using MediaCoreNET;

namespace Dorriro.Controllers
{
    public class TimelineManager
    {
        #region members

        /// <summary>
        /// Receives the clips and background music; AddClipsToTimeline clears and rebuilds all of
        /// its tracks on each call.
        /// </summary>
        private TimelineBuilderNET timelineBuilder;
        /// <summary>
        /// Target of the scriptlets, layers and storyboard segments; the DedicationText setter
        /// works through app.Engine instead of this field.
        /// </summary>
        private FXEngine engine;
        
        /// <summary>
        /// Casts Application.Current on each access, so it reflects whatever project is current at
        /// the time of the call.
        /// </summary>
        private App app
        {
            get { return (App) Application.Current; }
        }

        /// <summary>
        /// Output length of every casting clip: the source span is cut to at most this much and
        /// stretched to fill it. The constructor sets it to 6.
        /// </summary>
        public double CastingEffectTime { get; set; }
        /// <summary>
        /// ApplySceneEffect picks FirstCastingScript for the project's first casting scene,
        /// LastCastingScript for the last and DefaultCastingScript otherwise; a scene that is both
        /// first and last gets LastCastingScript.
        /// </summary>
        public string FirstCastingScript { get; set; }
        public string LastCastingScript { get; set; }
        public string DefaultCastingScript { get; set; }

        private string dedicationText;

        /// <summary>
        /// Chooses the credits-intro black length (4.5 instead of 10.5) and whether the credits
        /// intro carries the author credits.
        /// </summary>
        public bool HasReflection { get; set; }

        public ClipInfoNET ReflectionClipInfo
        {
            get { return reflectionClipInfo; }
        }

        /// <summary>
        /// Reflection scenes take their clip from here, not from their ProjectScene; with a
        /// VideoDuration of 0 or less only black padding is added.
        /// </summary>
        private ClipInfoNET reflectionClipInfo = new ClipInfoNET();

        public string DedicationText
        {
            get { return dedicationText; }
            // The text is stored first, so the next ApplySceneEffect for a Dedication scene uses
            // it even when no engine or storyboard exists yet. Only segment 0 is searched for a
            // layer with ID "dedication"; when one is found its content is replaced and the
            // engine's "refresh" property is set to 1.
            set
            {
                dedicationText = value;
                if (app.Engine == null)
                    return;
                if (app.Engine.StoryBoard == null)
                    return;
                FXStorySegment segment = app.Engine.StoryBoard.GetSegment(0);
                if (segment != null)
                {
                    FXLayer layer = segment.Layers.Where(l => l.ID == "dedication").FirstOrDefault();
                    if (layer != null)
                    {
                        layer.SetPropValue("content", value);
                        app.Engine.SetPropValue("refresh", 1);
                    }
                }
            }
        }

        /// <summary>
        /// Applied only for Story scenes; while it is null the storyText layer is not filled at
        /// all.
        /// </summary>
        public string LayoutScriptlet { get; set; }

        #endregion

        public TimelineManager(TimelineBuilderNET timelineBuilder, FXEngine engine)
        {
            this.timelineBuilder = timelineBuilder;
            this.engine = engine;
            CastingEffectTime = 6;
        }

        /// <summary>
        /// Chinese is checked before Malay. Chinese text goes through TextUtils.ExtractChineseWords
        /// with its notation output discarded, Malay text has every "|" removed, and any other text
        /// is returned unchanged.
        /// </summary>
        private string FormatContent(string content)
        {
            if (app.CurrentProject.Story.IsChinese)
            {
                List<string> notation;
                return TextUtils.ExtractChineseWords(content, out notation);
            }
            else if (app.CurrentProject.Story.IsMalay)
            {
                return content.Replace("|", "");
            }
            else
            {
                return content;
            }
        }

        /// <summary>
        /// Appends the clip or black padding for one scene at the current end of the timeline;
        /// AddClipsToTimeline reads the total time before and after this call to get the scene's
        /// span.
        /// </summary>
        public void AddClipToTimeline(PublishScene scene)
        {
            if (scene.Type == SceneType.Casting)
            {
                // Example: a 10-unit clip trimmed 1 at the start and 2 at the end gives 7, which
                // is cut to 6, so ScaleTime is 1. An untrimmed 4-unit clip gives ScaleTime 6 / 4 =
                // 1.5, stretching it to fill the casting slot.
                double sourceDuration = (scene.ProjectScene.ClipInfo.VideoDuration - scene.ProjectScene.TrimStart - scene.ProjectScene.TrimEnd);
                if (sourceDuration > CastingEffectTime)
                {
                    sourceDuration = CastingEffectTime;
                }
                timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, scene.ProjectScene.TrimStart, sourceDuration, CastingEffectTime, true, false);
                scene.ScaleTime = CastingEffectTime / sourceDuration;
            }
            else if (scene.Type == SceneType.Story)
            {
                // A story video is cut at the last face time when it runs more than 0.5 past it:
                // with VideoDuration 12 and LastFaceTime 10 it ends at 10, while 10.4 would be
                // kept. The trims are then subtracted from that end.
                double maxFrozenTime = scene.ProjectScene.ClipInfo.VideoDuration;
                if (maxFrozenTime > scene.ProjectScene.LastFaceTime + 0.5)
                {
                    Trace.WriteLine("Frozen clips? " + scene.Name);
                    maxFrozenTime = scene.ProjectScene.LastFaceTime;
                }
                double duration = maxFrozenTime - scene.ProjectScene.TrimStart - scene.ProjectScene.TrimEnd;
                timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, scene.ProjectScene.TrimStart, duration, 0, true, true);
            }
            else if (scene.Type == SceneType.Intro)
            {
                // Pictures get a fixed 5-unit span; Intro and Closing videos differ only in the
                // last AddClip flag.
                if (scene.ProjectScene.ClipInfo.IsPicture)
                {
                    timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, 0, 5, 0, true, false);
                }
                else
                {
                    timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, 0, scene.ProjectScene.ClipInfo.VideoDuration, 0, true, true);
                }
            }
            else if (scene.Type == SceneType.Closing)
            {
                if (scene.ProjectScene.ClipInfo.IsPicture)
                {
                    timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, 0, 5, 0, true, false);
                }
                else
                {
                    timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, 0, scene.ProjectScene.ClipInfo.VideoDuration, 0, true, false);
                }
            }
            else if (scene.Type == SceneType.Reflection)
            {
                // The reflection slot lasts at least 6. A 4-unit clip gets 2 of black.jpg after
                // it, a clip of 6 or more gets no padding, and with no clip the slot is 6 of
                // black.
                double clipDuration = ReflectionClipInfo.VideoDuration;
                Trace.WriteLine("Add Reflection Clip to Timeline: " + clipDuration);
                if (clipDuration > 0)
                {
                    timelineBuilder.AddClip(ReflectionClipInfo, 0, clipDuration, 0, true, true);
                }
                if (clipDuration < 6)
                {
                    timelineBuilder.AddClip(AppDomain.CurrentDomain.BaseDirectory + "black.jpg", 0, 6 - clipDuration, true, false);
                }                
                
            }
            else if (scene.Type == SceneType.CreditsIntro)
            {
                // With a reflection clip of 6 or less, 4.5 plus the reflection's 6-unit minimum
                // equals the 10.5 used when there is no reflection.
                if (HasReflection)
                {
                    timelineBuilder.AddClip(AppDomain.CurrentDomain.BaseDirectory + "black.jpg", 0, 4.5, true, false);
                }
                else
                {
                    timelineBuilder.AddClip(AppDomain.CurrentDomain.BaseDirectory + "black.jpg", 0, 10.5, true, false);
                }             
            }
            else if (scene.Type == SceneType.Dedication)
            {
                // Dedication is 3 units of black; its text comes from the dedication scriptlet in
                // ApplySceneEffect.
                timelineBuilder.AddClip(AppDomain.CurrentDomain.BaseDirectory + "black.jpg", 0, 3, true, false);
            }
            else
            {
                // Any other scene type gets a 5-unit picture or the whole untrimmed video.
                if (scene.ProjectScene.ClipInfo.IsPicture)
                {
                    timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, 0, 5, 0, true, true);
                }
                else
                {
                    timelineBuilder.AddClip(scene.ProjectScene.ClipInfo, 0, scene.ProjectScene.ClipInfo.VideoDuration, 0, true, true);
                }
            }
        }

        /// <summary>
        /// Clears all tracks first, so each call rebuilds the timeline from scratch with one video
        /// track and three audio tracks. Every clip is added before any music, because the music
        /// spans are taken from the StartTimes stamped in the first loop.
        /// </summary>
        public void AddClipsToTimeline()
        {
            DateTime now = DateTime.Now;
            Trace.WriteLine(now.ToString("hh:mm:ss.ff") + " AddClipsToTimeline");
            timelineBuilder.RemoveAllTracks();
            timelineBuilder.AddVideoTrack();
            timelineBuilder.AddAudioTrack();
            timelineBuilder.AddAudioTrack();
            timelineBuilder.AddAudioTrack();
            foreach(PublishScene scene in app.CurrentProject.PublishScenes)
            {
                // StartTime is the total before this scene's clip is added, so each scene starts
                // where the previous one ended.
                scene.StartTime = timelineBuilder.GetTotalTime();
                this.AddClipToTimeline(scene);
                Trace.WriteLine("Added " + scene.Name + " " + scene.StartTime + " -> " + timelineBuilder.GetTotalTime());
            }

            //Setup story background music
            var pscenes = app.CurrentProject.PublishScenes;
            // Index of the first Story scene in the current run of consecutive Story scenes
            // sharing one MusicFile, or -1 while no run is open.
            int musicChunkStart = -1;
            for (int i = 0; i < pscenes.Count; i++)
            {
                // Each scene is handled in its own try block, so an exception is traced and the
                // loop moves on to the next scene.
                try
                {
                    var pscene = pscenes[i];
                    if (pscene.Type == SceneType.Intro && pscene.ProjectScene.ClipInfo.IsPicture)
                    {
                        // Picture intros get Story.BackgroundMusic in pass 0, covering exactly the
                        // 5-unit picture span set in AddClipToTimeline.
                        timelineBuilder.SetBackgroundMusic(0, app.CurrentProject.Story.BackgroundMusic, 0, pscene.StartTime, pscene.StartTime + 5, true, 1, true);
                    }
                    if (pscene.Type == SceneType.Story && pscene.ProjectScene.Scene.MusicFile != "")
                    {
                        if (musicChunkStart == -1)
                        {
                            musicChunkStart = i;
                        }
                        bool applyChunkMusic = true;
                        // The run stays open while the next scene is a Story scene with the same
                        // MusicFile. Example: for scenes A(x), B(x), C(y), Closing, nothing is
                        // laid at A; at B music x spans A.StartTime to C.StartTime; at C music y
                        // spans C.StartTime to the Closing's StartTime.
                        if (i + 1 < pscenes.Count)
                        {
                            var nextPScene = pscenes[i + 1];
                            if (nextPScene.Type == SceneType.Story && nextPScene.ProjectScene.Scene.MusicFile == pscene.ProjectScene.Scene.MusicFile)
                            {
                                applyChunkMusic = false;
                            }
                        }
                        if (applyChunkMusic)
                        {
                            // For the last scene the run ends at the timeline's total time.
                            double stopTime = timelineBuilder.GetTotalTime();
                            if (i + 1 < pscenes.Count)
                            {
                                stopTime = pscenes[i + 1].StartTime;
                            }
                            double startTime = pscenes[musicChunkStart].StartTime;
                            // The run is closed before its music is laid, so a failure there
                            // does not carry it into the next run.
                            musicChunkStart = -1;
                            // Retold stories lay no per-scene music, but the run has still been
                            // closed above.
                            if (!app.CurrentProject.Story.IsRetold)
                            {
                                if (System.IO.File.Exists(pscene.ProjectScene.Scene.MusicFile))
                                {
                                    timelineBuilder.SetBackgroundMusic(1, pscene.ProjectScene.Scene.MusicFile, 0, startTime, stopTime, true, 1, false);
                                }
                                else
                                {
                                    Trace.WriteLine("Music not exists: " + pscene.ProjectScene.Scene.MusicFile);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.Write(e.Message + "\r\n" + e.ToString());
                }
            }

            Trace.WriteLine("Set story background music done");
            // Pass 2 runs Story.BackgroundMusic from the earliest Closing, Casting or CreditsIntro
            // start to the earliest Reflection start, or to the end when there is no reflection.
            // Example: Closing at 100, Reflection at 130 and total 136 give 100 to 130. With none
            // of the start types, musicStart stays at double.MaxValue and the check below lays
            // nothing.
            double musicStart = double.MaxValue;
            double musicStop = timelineBuilder.GetTotalTime();
            foreach (var pscene in pscenes)
            {
                if (pscene.Type == SceneType.Closing || pscene.Type == SceneType.Casting || pscene.Type == SceneType.CreditsIntro)
                {
                    if (pscene.StartTime < musicStart)
                    {
                        musicStart = pscene.StartTime;
                    }
                }
                else if (pscene.Type == SceneType.Reflection)
                {
                    if (pscene.StartTime < musicStop)
                    {
                        musicStop = pscene.StartTime;
                    }
                }
            }

            Trace.WriteLine("musicStart: " + musicStart + " musicStop: " + musicStop);

            if (musicStart < musicStop)
            {
                try
                {
                    timelineBuilder.SetBackgroundMusic(2, app.CurrentProject.Story.BackgroundMusic, 0, musicStart, musicStop, true, 1, true);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                    Trace.WriteLine(e.ToString());
                }
            }

            now = DateTime.Now;
            Trace.WriteLine(now.ToString("hh:mm:ss.ff") + " AddClipsToTimeline completed");
        }

        /// <summary>
        /// Must follow AddClipsToTimeline, since the segment start times are the scenes' StartTime
        /// values. Any exception is traced and ends the loop, leaving the remaining scenes without
        /// segments.
        /// </summary>
        public void AddEffectsToTimeline()
        {
            DateTime now = DateTime.Now;
            Trace.WriteLine(now.ToString("hh:mm:ss.ff") + " AddEffectsToTimeline");
            var scenes = app.CurrentProject.PublishScenes;
            try
            {
                List<FXLayer> layers = new List<FXLayer>();
                // The engine's layers are replaced and the old storyboard's segments released
                // before a fresh storyboard is made.
                engine.SetLayers(layers);

                if (engine.StoryBoard != null)
                {
                    engine.StoryBoard.ReleaseSegments();
                }
                engine.StoryBoard = new FXStoryBoard();
                for (int i = 0; i < scenes.Count; i++)
                {
                    PublishScene scene = scenes[i];
                    // Each new segment is made current before ApplySceneEffect, so the scriptlets
                    // and the FacePlayback lookup act on that segment; UpdateInternalLayers then
                    // runs on it.
                    engine.StoryBoard.AddSegment(scene.StartTime);
                    engine.StoryBoard.CurrentSegmentIndex = engine.StoryBoard.SegmentsCount - 1;
                    engine.SetLayers(layers);

                    ApplySceneEffect(scene, true);

                    engine.StoryBoard.CurrentSegment.UpdateInternalLayers();
                    
                }
            } 
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            now = DateTime.Now;
            Trace.WriteLine(now.ToString("hh:mm:ss.ff") + " AddEffectsToTimeline completed");
        }

        /// <summary>
        /// Loads one scene's scriptlets and fills its layers. Story and Casting scenes with a Scene
        /// get their own ScriptID plus a face playback effect, and every other scene gets the
        /// webcam scriptlet. Type-specific scriptlets then go on top. With inTimeline false the
        /// face effect starts at time 0 instead of at the scene's StartTime.
        /// </summary>
        public void ApplySceneEffect(PublishScene scene, bool inTimeline)
        {
            if ((scene.Type == SceneType.Story || scene.Type == SceneType.Casting) && scene.ProjectScene.Scene != null)
            {
                engine.ApplyScriptlet(scene.ProjectScene.Scene.ScriptID);
                engine.EnableFacePlaybackMode(true);
                FacePlaybackEffect face = engine.FacePlayback;
                // When a storyboard exists, the current segment's FacePlayback is set up instead
                // of the engine's own.
                if (engine.StoryBoard != null)
                {
                    face = engine.StoryBoard.CurrentSegment.FacePlayback;
                }
                face.Path = scene.ProjectScene.FacePath;
                
                if (inTimeline)
                {
                    face.TimelineStartTime = scene.StartTime;
                }
                else
                {
                    face.TimelineStartTime = 0;
                }
                // Face data starts at TrimStart so that it stays aligned with the trimmed clip.
                face.EffectStartTime = scene.ProjectScene.TrimStart;
                face.IsEnabled = true;
                
                // Only casting scenes with a positive ScaleTime change the face effect's
                // ScaleTime, matching the stretch AddClipToTimeline gave the clip.
                if (scene.Type == SceneType.Casting && scene.ScaleTime > 0)
                {
                    face.ScaleTime = scene.ScaleTime;
                }
                SetFaceDefaultSizePos(scene.ProjectScene.Scene);
            }
            else
            {
                engine.ApplyScriptlet("app/webcam.scriptlet");
            }

            if (scene.Type == SceneType.Story)
            {
                // A failing LayoutScriptlet is traced, and the storyText layer is still looked up
                // afterwards.
                if (this.LayoutScriptlet != null)
                {
                    try
                    {
                        engine.ApplyScriptlet(LayoutScriptlet);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    }
                    FXLayer storyText = engine.GetLayerByID("storyText");
                    if (storyText != null)
                    {
                        string content = scene.ProjectScene.Scene.Content;
                        // Builds "<character> (<expression>): <content>", or "<character>:
                        // <content>" when ActualExpression is null or empty.
                        if (scene.ProjectScene.ActualExpression != "" && scene.ProjectScene.ActualExpression != null)
                        {
                            content = scene.ProjectScene.Scene.MainCharacter.Name + " (" + scene.ProjectScene.ActualExpression + "): " + content;
                        }
                        else
                        {
                            content = scene.ProjectScene.Scene.MainCharacter.Name + ": " + content;
                        }
                        // The length is counted after the name prefix is added and before
                        // FormatContent runs.
                        if (content.Length > 20)
                        {
                            storyText.SetPropValue("align", 1);
                        }
                        storyText.SetPropValue("content", FormatContent(content));
                        if (app.CurrentProject.Story.IsChinese)
                        {
                            storyText.SetPropValue("fontName", app.CurrentProject.Story.DefaultFont);
                        }
                    }
                }
            }
            else if (scene.Type == SceneType.Casting)
            {
                // The last assignment wins, so LastCastingScript takes priority over
                // FirstCastingScript.
                String script = DefaultCastingScript;
                if (scene == app.CurrentProject.FirstCastingScene)
                {
                    script = FirstCastingScript;
                }
                if (scene == app.CurrentProject.LastCastingScene)
                {
                    script = LastCastingScript;
                }
                engine.ApplyScriptlet(script);
                // After a jump-out scriptlet, each "map" effect whose target is not 3, on a layer
                // with positive Rank that is neither a face layer nor castingText, fades alpha
                // from 1 to 0 between 1.0 and 2.0 and back to 1 between 4.5 and 5.5.
                if (script.Contains("jump_out.scriptlet"))
                {
                    foreach (FXLayer layer in engine.Layers)
                    {
                        if (layer.Rank > 0 && layer.LayerType != "face" && layer.ID != "castingText")
                        {
                            foreach (FXEffect effect in layer.Effects)
                            {
                                if (effect.EffectType == "map")
                                {
                                    int target = (int)effect.GetPropValue("target");
                                    if (target != 3)
                                    {
                                        FXAnim fadeOut = effect.CreateAnim("linear");
                                        fadeOut.Target = "alpha";
                                        fadeOut.SetPropValue("start", 1.0);
                                        fadeOut.SetPropValue("end", 2.0);
                                        fadeOut.SetPropValue("from", 1.0);
                                        fadeOut.SetPropValue("to", 0.0);
                                        effect.Anims.Add(fadeOut);

                                        FXAnim fadeIn = effect.CreateAnim("linear");
                                        fadeIn.Target = "alpha";
                                        fadeIn.SetPropValue("start", 4.5);
                                        fadeIn.SetPropValue("end", 5.5);
                                        fadeIn.SetPropValue("from", 0.0);
                                        fadeIn.SetPropValue("to", 1.0);
                                        effect.Anims.Add(fadeIn);
                                    }
                                }
                            }
                        }
                    }
                }

                // Shows "<actor> as <character>", with "as" in the story's language; an empty
                // actor name is replaced by "Your Name" translated into app.Language instead.
                FXLayer castingText = engine.GetLayerByID("castingText");
                if (castingText != null)
                {
                    string characterName = scene.ProjectScene.Scene.MainCharacter.Name;
                    Casting casting = app.CurrentProject.GetCasting(characterName);
                    string actorName = casting.ActorName;
                    if (actorName == "")
                    {
                        actorName = Localize.Instance.Translate("Your Name", app.Language);
                    }
                    SetLayerContent(castingText, actorName + " " + Localize.Instance.Translate("as", app.CurrentProject.Story.Language) + " " + characterName);      
                }
            }
            else if (scene.Type == SceneType.CreditsIntro)
            {
                try
                {
                    if (HasReflection)
                    {
                        engine.ApplyScriptlet("app/copyright.scriptlet");
                        SetupCopyrightEffect();
                    }
                    else
                    {
                        engine.ApplyScriptlet("app/closing.scriptlet");
                        SetupAuthorEffect();
                        SetupCopyrightEffect();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
            else if (scene.Type == SceneType.Reflection)
            {
                try
                {
                    engine.ApplyScriptlet("app/reflection.scriptlet");
                    SetupAuthorEffect();
                } 
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
            else if (scene.Type == SceneType.Dedication)
            {
                engine.ApplyScriptlet("app/dedication.scriptlet");
                FXLayer layer = engine.GetLayerByID("dedication");
                SetLayerContent(layer, DedicationText);
            }
            else if (scene.Type == SceneType.Intro)
            {
                // Intro and Closing scenes get a text overlay only for retold stories, and the
                // closing text is the fixed "The End".
                if (app.CurrentProject.Story.IsRetold)
                {
                    engine.ApplyScriptlet("app/retold_intro.scriptlet");
                    FXLayer layer = engine.GetLayerByID("retold_intro");
                    SetLayerContent(layer, app.CurrentProject.Story.Name);
                }
            }
            else if (scene.Type == SceneType.Closing && app.CurrentProject.Story.IsRetold)
            {
                engine.ApplyScriptlet("app/retold_closing.scriptlet");
                FXLayer layer = engine.GetLayerByID("retold_closing");
                SetLayerContent(layer, "The End");
            }
        }

        private void SetupCopyrightEffect()
        {
            SetLayerContent(engine.GetLayerByID("productionLabel"), Localize.Instance.Translate("A production by", app.CurrentProject.Story.Language));

            if (app.CurrentProject.Story.Copyright == "")
            {
                SetLayerContent(engine.GetLayerByID("thanksLabel"), Localize.Instance.Translate("Thanks for watching", app.CurrentProject.Story.Language));
            }
            else
            {
                FXLayer layer = engine.GetLayerByID("copyright");
                if (layer != null)
                {
                    layer.SetPropValue("content", app.CurrentProject.Story.Copyright);
                    layer.SetPropValue("fontName", "Comic Sans MS");
                }
                engine.GetLayerByID("copyright").SetPropValue("visible", 1);
                engine.GetLayerByID("thanksLabel").SetPropValue("visible", 0);
                engine.GetLayerByID("logo").SetPropValue("visible", 0);
            }
        }

        /// <summary>
        /// With a translator, the author and translator label and name layers are filled. Without
        /// one, those four are hidden and the "B" author pair is shown and filled instead.
        /// Illustrator and reading-model credits are filled either way.
        /// </summary>
        private void SetupAuthorEffect()
        {
            if (app.CurrentProject.Story.Translator != "")
            {
                SetLayerContent(engine.GetLayerByID("authorLabel"), Localize.Instance.Translate("Story written by", app.CurrentProject.Story.Language));

                SetLayerContent(engine.GetLayerByID("authorName"), app.CurrentProject.Story.Author);
                SetLayerContent(engine.GetLayerByID("translatorLabel"), Localize.Instance.Translate("Story translated by", app.CurrentProject.Story.Language));
                SetLayerContent(engine.GetLayerByID("translatorName"), app.CurrentProject.Story.Translator);
            }
            else
            {
                engine.GetLayerByID("authorLabel").SetPropValue("visible", 0);
                engine.GetLayerByID("authorName").SetPropValue("visible", 0);
                engine.GetLayerByID("translatorLabel").SetPropValue("visible", 0);
                engine.GetLayerByID("translatorName").SetPropValue("visible", 0);
                engine.GetLayerByID("authorLabelB").SetPropValue("visible", 1);
                engine.GetLayerByID("authorNameB").SetPropValue("visible", 1);

                SetLayerContent(engine.GetLayerByID("authorLabelB"), Localize.Instance.Translate("Story written by", app.CurrentProject.Story.Language));
                SetLayerContent(engine.GetLayerByID("authorNameB"), app.CurrentProject.Story.Author);
            }
            SetLayerContent(engine.GetLayerByID("illustratorLabel"), Localize.Instance.Translate("Story illustrated by", app.CurrentProject.Story.Language));
            SetLayerContent(engine.GetLayerByID("illustrator"), app.CurrentProject.Story.Illustrator);
            SetLayerContent(engine.GetLayerByID("readingModelLabel"), Localize.Instance.Translate("Original reading by", app.CurrentProject.Story.Language));
            SetLayerContent(engine.GetLayerByID("readingModel"), app.CurrentProject.Story.ReadingModel);
        }
        
        /// <summary>
        /// Acts only when the face layer's "pin" is 0 and the scene has at least one character
        /// position. It uses the first position, then sets pin to 1 so later calls leave the layer
        /// unchanged.
        /// </summary>
        private void SetFaceDefaultSizePos(Scene scene)
        {
            FXLayer face = engine.FindLayer("face");
            if (face != null)
            {
                int pin = (int)face.GetPropValue("pin");
                if (pin == 0 && scene.CharactersPos.Count > 0)
                {
                    CharacterPosition pos = scene.CharactersPos[0];
                    face.SetPropValue("pin", 1);
                    face.SetPropValue("sx", 0.5);
                    face.SetPropValue("sy", 0.5);
                    face.SetPropValue("dx", pos.X);
                    face.SetPropValue("dy", pos.Y);
                    face.SetPropValue("height", pos.Size);
                    face.SetPropValue("strength", 0.5);
                }
            }
        }

        /// <summary>
        /// Does nothing for a null layer or null content; for Chinese stories the layer also gets
        /// the story's default font.
        /// </summary>
        private void SetLayerContent(FXLayer layer, string content)
        {
            if (layer != null && content != null)
            {
                layer.SetPropValue("content", content);
                if (app.CurrentProject.Story.IsChinese)
                {
                    layer.SetPropValue("fontName", app.CurrentProject.Story.DefaultFont);
                }
            }
        }
    }
}
