/*
 * Tests the FXCoreNET effect engine. The areas covered are scriptlet loading and group
 * replacement, property validation in deserialization, face-path save and load, face playback
 * under a manual clock, and storyboard segments. Folder writes name/content pairs into a fresh
 * temp folder and returns a wildcard pattern. NewEngine loads that pattern under the group path
 * "stories/tale", so an applied scriptlet is addressed as that path plus its file name. Scene
 * holds one face layer carrying an animated map effect, plus one text layer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using FXCoreNET;
using Xunit;

namespace Dorriro.Tests
{
    public class FXCoreTests
    {
        /// <summary>
        /// These are the exact values the first test reads back: pin 0, height 0.25, content "Hi",
        /// map target 3 and alpha 0.5.
        /// </summary>
        const string Scene = @"<scriptlet>
  <layer type=""face"" id=""face""><properties pin=""0"" height=""0.25"" content=""Hi""/>
    <effects><effect type=""map""><properties target=""3"" alpha=""0.5""/>
      <anims><anim type=""linear"" target=""alpha""><properties start=""1"" end=""2""/></anim></anims></effect></effects>
  </layer>
  <layer type=""text"" id=""storyText""/>
</scriptlet>";

        static string Folder(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "fxcore" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Arguments come as name, content pairs, so the loop steps by two and expects an even
            // count.
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
            // Only .scriptlet files match the pattern, which is why "notes.txt" in the first test
            // leaves the count at 1.
            return folder + @"\*.scriptlet";
        }

        static FXEngine NewEngine(params string[] files)
        {
            // Each call builds a separate engine from the shared D3D system.
            FXEngine engine = FXSystems.Instance.D3D.CreateEngine();
            engine.ScriptletsLoader = FXSystems.Instance.D3D.CreateScriptletsLoader();
            // The second argument becomes the ID prefix, as in "stories/tale/01.scriptlet".
            // GetScriptletsCount("stories") counts by the top-level group.
            engine.ScriptletsLoader.Load(Folder(files), "stories/tale");
            return engine;
        }

        static XmlElement Xml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Deserialize takes the root element directly.
            return doc.DocumentElement;
        }

        [Fact]
        public void AppliedScriptletLayersAreFoundWithTheirProperties()
        {
            FXEngine engine = NewEngine("01.scriptlet", Scene, "notes.txt", "x");
            Assert.Equal(1, engine.ScriptletsLoader.GetScriptletsCount("stories"));

            engine.ApplyScriptlet("stories/tale/01.scriptlet");

            FXLayer face = engine.FindLayer("face");
            // Both lookups return the same layer instance.
            Assert.Same(face, engine.GetLayerByID("face"));
            Assert.Equal("stories/tale/01.scriptlet", face.ScriptletID);
            // Values come back typed: pin as int, height as double, content as string.
            Assert.Equal(0, (int)face.GetPropValue("pin"));
            Assert.Equal(0.25, (double)face.GetPropValue("height"));
            Assert.Equal("Hi", face.GetPropValue("content"));
            FXEffect map = face.Effects[0];
            Assert.Equal("map", map.EffectType);
            Assert.Equal(3, (int)map.GetPropValue("target"));
            Assert.Equal(0.5, (double)map.GetPropValue("alpha"));
            Assert.Equal("text", engine.GetLayerByID("storyText").LayerType);
        }

        [Fact]
        public void ScriptletsReplaceTheirOwnGroupAndAddToOthers()
        {
            FXEngine engine = NewEngine("01.scriptlet", Scene, "02.scriptlet", "<scriptlet><layer type=\"face\" id=\"face2\"/></scriptlet>");
            engine.ScriptletsLoader.Load(Folder("layout.scriptlet", "<scriptlet><layer type=\"text\" id=\"title\"/></scriptlet>"), "app");
            engine.ApplyScriptlet("stories/tale/01.scriptlet");
            engine.ApplyScriptlet("stories/tale/02.scriptlet");
            engine.ApplyScriptlet("app/layout.scriptlet");
            // Applying 02 replaced 01's layers because both belong to "stories", while
            // "app/layout" was added next to them, leaving face2 then title.
            Assert.Equal(new[] { "face2", "title" }, engine.Layers.Select(l => l.ID));

            // Once the group is unloaded, applying one of its scriptlets throws with the ID in the
            // message and keeps the two current layers.
            engine.ScriptletsLoader.Unload("stories");
            Assert.Equal(0, engine.ScriptletsLoader.GetScriptletsCount("stories"));
            Exception e = Assert.Throws<Exception>(() => engine.ApplyScriptlet("stories/tale/01.scriptlet"));
            Assert.Contains("stories/tale/01.scriptlet", e.Message);
            Assert.Equal(2, engine.Layers.Count);
        }

        [Fact]
        public void DeserializeRejectsUnknownAndInvalidProperties()
        {
            FXEngine engine = FXSystems.Instance.D3D.CreateEngine();
            // An unknown name gives "Unknown property type", and a known name with a rejected
            // value gives "Invalid property: pin 2". Pin 0 in Scene is accepted, and effects share
            // the unknown-name check.
            Exception e = Assert.Throws<Exception>(() => FXLayer.Deserialize(engine, Xml("<layer type=\"face\"><properties glow=\"1\"/></layer>")));
            Assert.Equal("Unknown property type", e.Message);
            e = Assert.Throws<Exception>(() => FXLayer.Deserialize(engine, Xml("<layer type=\"face\"><properties pin=\"2\"/></layer>")));
            Assert.Equal("Invalid property: pin 2", e.Message);

            FXEffect effect = engine.CreateEffect("map");
            e = Assert.Throws<Exception>(() => effect.Deserialize(Xml("<effect><properties glow=\"1\"/></effect>")));
            Assert.Equal("Unknown property type", e.Message);
        }

        [Fact]
        public void FacePathKeepsFacesAndPinningThroughSaveAndLoad()
        {
            FacePath path = new FacePath();
            FaceData face = new FaceData();
            face.hasFace = true;
            face.corners = new[] { new PointF(50, 100), new PointF(150, 100), new PointF(150, 300), new PointF(50, 300) };
            // Faces are keyed by time, and the entry at 0.5 has hasFace false and no corners,
            // which save and load must carry through.
            path.Faces[0.5] = new FaceData();
            path.Faces[1.25] = face;
            // The pinning computed here is checked after reloading, through GetSizePos at time 3.
            path.SetDefaultPinning(320, 240, 100);
            string file = Path.GetTempFileName();
            path.Save(file);

            FacePath loaded = new FacePath();
            loaded.Load(file);
            // The keys come back in ascending order.
            Assert.Equal(new[] { 0.5, 1.25 }, loaded.Faces.Keys);
            Assert.False(loaded.Faces[0.5].hasFace);
            Assert.Equal(new PointF(150, 300), loaded.Faces[1.25].corners[2]);
            SizePosData sp = loaded.Anim.GetSizePos(3);
            Assert.Equal(new[] { 0.5, 270, 140 }, new[] { sp.Scale, sp.Dx, sp.Dy });
        }

        [Fact]
        public void ProcessedFrameDrivesFacePlaybackAtTheManualClock()
        {
            FXEngine engine = FXSystems.Instance.D3D.CreateEngine();
            FacePath path = new FacePath();
            // Playback time is now + EffectStartTime = 1.25 + 0.5 = 1.75. At that time the 2.0
            // entry, not the 1.0 one, becomes current.
            path.Faces[1.0] = new FaceData();
            path.Faces[2.0] = new FaceData { hasFace = true };
            engine.EnableFacePlaybackMode(true);
            engine.FacePlayback.Path = path;
            engine.FacePlayback.EffectStartTime = 0.5;
            // manualClock 1 makes the engine take its time from the "now" property.
            engine.SetPropValue("manualClock", 1);
            engine.SetPropValue("now", 1.25);

            // The processed frame keeps the input's 8x6 size, and playback Width is taken from it.
            Bitmap frame = engine.GetProcessedFrame(new Bitmap(8, 6));

            Assert.Equal(new Size(8, 6), frame.Size);
            Assert.Equal(1.75, engine.FacePlayback.CurrentTime);
            Assert.Same(path.Faces[2.0], engine.FacePlayback.CurrentFaceData);
            Assert.Equal(8, engine.FacePlayback.Width);
        }

        [Fact]
        public void StoryBoardSegmentsHoldTheLayersOfTheirScene()
        {
            FXEngine engine = NewEngine("01.scriptlet", Scene);
            engine.StoryBoard = new FXStoryBoard();
            // Each pass adds a segment starting at 0 or 4, makes it current and clears the
            // engine's layers. It applies Scene only for the second pass, then
            // UpdateInternalLayers copies the engine's layers into that segment.
            foreach (double start in new[] { 0.0, 4.0 })
            {
                engine.StoryBoard.AddSegment(start);
                engine.StoryBoard.CurrentSegmentIndex = engine.StoryBoard.SegmentsCount - 1;
                engine.SetLayers(new System.Collections.Generic.List<FXLayer>());
                if (start > 0) engine.ApplyScriptlet("stories/tale/01.scriptlet");
                engine.StoryBoard.CurrentSegment.UpdateInternalLayers();
            }

            Assert.Empty(engine.StoryBoard.GetSegment(0).Layers);
            // The copied face layer's StartTime equals its segment's start, 4.0.
            Assert.Equal(4.0, engine.StoryBoard.GetSegment(1).Layers.Single(l => l.ID == "face").StartTime);
            // A segment holds its own FacePlayback, separate from the engine's.
            Assert.NotSame(engine.FacePlayback, engine.StoryBoard.CurrentSegment.FacePlayback);
            // Asking for an index past the last segment gives null rather than an exception.
            Assert.Null(engine.StoryBoard.GetSegment(2));
        }
    }
}
