/*
 * Tests MediaCoreNET's capture and timeline wrappers with devices listed in two environment
 * variables as semicolon-separated names. Devices sets those variables and then queries both
 * lists. Graphs go through device selection, build, run, pause and stop. Timelines go through
 * CreateTimeline, tracks, clips or sources, then a graph build before seeking or running, and
 * calls made out of that order throw. WaitFor pumps the Windows Forms message loop between polls
 * while waiting for frame and completion callbacks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FXCoreNET;
using MediaCoreNET;
using Xunit;

namespace Dorriro.Tests
{
    public class MediaCoreTests
    {
        static DevicesManagerNET Devices(string video, string audio)
        {
            // Setting null removes the variable, which leaves both device lists empty. These
            // variables are process-wide, so the tests rely on serial execution.
            Environment.SetEnvironmentVariable("DORRIRO_VIDEO_DEVICES", video);
            Environment.SetEnvironmentVariable("DORRIRO_AUDIO_DEVICES", audio);
            var devices = new DevicesManagerNET();
            devices.QueryVideoDevices();
            devices.QueryAudioDevices();
            return devices;
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls at most 300 times at 10 ms, about 3 s. On timeout it returns quietly and
            // leaves the failure to the caller's assertion.
            for (int i = 0; i < 300 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void DevicesComeFromTheSetting()
        {
            var devices = Devices("Cam A;Cam B", "Mic");
            Assert.Equal(new[] { "Cam A", "Cam B" }, devices.GetVideoDevicesName());
            Assert.Equal(new[] { "Mic" }, devices.GetAudioDevicesName());

            devices = Devices(null, null);
            Assert.Empty(devices.GetVideoDevicesName());
            Assert.Empty(devices.GetAudioDevicesName());
        }

        [Fact]
        public void PreviewGraphRunsFramesThroughTheEngine()
        {
            FXEngine engine = FXSystems.Instance.D3D.CreateEngine();
            Bitmap processed = null, raw = null;
            // Processed frames arrive without opting in, while raw frames arrive only after
            // NeedRawFrame is set, hence the null check below.
            engine.OnFrameProcessed += f => processed = f;
            engine.OnFrameReceived += f => raw = f;
            using (var devices = Devices("Cam", "Mic"))
            {
                var graph = new GraphBuilderNET(devices);
                graph.SetEffectEngine(engine);
                graph.SetVideoDevice("Cam");
                graph.BuildGraph(320, 240);
                // A freshly built graph reports stopped until RunGraph.
                Assert.True(graph.IsStopped);
                graph.RunGraph();
                Assert.True(graph.IsRunning);
                WaitFor(() => processed != null);
                Assert.Equal(new Size(320, 240), processed.Size);
                Assert.Null(raw);
                engine.NeedRawFrame = true;
                WaitFor(() => raw != null);
                Assert.Equal(new Size(320, 240), raw.Size);
                graph.PauseGraph(true);
                Assert.True(graph.IsPaused);
                graph.StopGraph();
                Assert.True(graph.IsStopped);
            }
        }

        [Fact]
        public void GraphCallsFailWithoutTheirDevice()
        {
            using (var devices = Devices(null, null))
            {
                var graph = new GraphBuilderNET(devices);
                // With no devices listed, every call throws and the graph never runs.
                Assert.Throws<Exception>(() => graph.SetVideoDevice("Cam"));
                Assert.Throws<Exception>(() => graph.BuildGraph(320, 240));
                Assert.Throws<Exception>(() => graph.RunGraph());
                Assert.Throws<Exception>(() => graph.BuildAudioGraph());
                Assert.False(graph.IsRunning);
            }
        }

        [Fact]
        public void CaptureWritesAClipThatClipInfoReads()
        {
            // GetTempFileName creates an empty file, which the capture then overwrites.
            string file = Path.GetTempFileName();
            using (var devices = Devices("Cam", "Mic"))
            {
                var graph = new GraphBuilderNET(devices);
                graph.SetVideoDevice("Cam");
                graph.SetAudioDevice("Mic");
                graph.BuildCaptureGraphVirtualCam(320, 240, file);
                graph.RunCaptureGraph();
                // Captures for about 300 ms, so the duration range below allows for start and stop
                // delays.
                Thread.Sleep(300);
                graph.StopCaptureGraph();
            }

            using (var info = new ClipInfoNET())
            {
                info.GetInfo(file, true, 0.1);
                Assert.Equal(new[] { 320, 240 }, new[] { info.Width, info.Height });
                Assert.InRange(info.VideoDuration, 0.25, 5);
                // Frame is a decoded picture whose height matches the 240-line clip.
                Assert.Equal(240, info.Frame.Height);
                // ModifiedTime matches the file's UTC last-write time.
                Assert.Equal(File.GetLastWriteTimeUtc(file), info.ModifiedTime);
            }
            File.Delete(file);
        }

        [Fact]
        public void TimelineOfTwoClipsPlaysTheirLength()
        {
            using (var timeline = new TimelineBuilderNET())
            using (var recorded = new ClipInfoNET())
            {
                // SetInfo gives the clip a name and 2.5 s without reading a file. With 1.5 s of
                // black.jpg after it, the total is 2.5 + 1.5 = 4.0.
                recorded.SetInfo("scene.wmv", 2.5);
                timeline.CreateTimeline(320, 240, 15, 15);
                timeline.AddVideoTrack();
                timeline.AddAudioTrack();
                timeline.AddClip(recorded, 0, 0, 0, true, true);
                timeline.AddClip(AppDomain.CurrentDomain.BaseDirectory + "black.jpg", 0, 1.5, true, false);
                // Compared to three decimal places.
                Assert.Equal(4.0, timeline.GetTotalTime(), 3);

                timeline.RebuildGraph();
                Assert.Equal(4.0, timeline.GetDuration(), 3);
                // After seeking to 1.0 and running for 100 ms, the position must have moved past
                // 1.05.
                timeline.Seek(1.0);
                Assert.Equal(1.0, timeline.GetCurrentPosition(), 3);
                timeline.RunGraph();
                Thread.Sleep(100);
                Assert.InRange(timeline.GetCurrentPosition(), 1.05, 4.0);
                timeline.StopGraph();
            }
        }

        [Fact]
        public void PublishRendersTheTimelineAndCompletes()
        {
            string file = Path.GetTempFileName();
            using (var timeline = new TimelineBuilderNET())
            using (var info = new ClipInfoNET())
            {
                bool completed = false;
                timeline.OnGraphCompleted += () => completed = true;
                timeline.CreateTimeline(320, 240, 15, 15);
                timeline.AddVideoTrack();
                // Only a video track and a 0.2 s colour source are added, so the rendered file has
                // no audio.
                timeline.AddColorSource(0, 0.2);
                timeline.BuildTranscodeGraph(file);
                Assert.Equal(0.2, timeline.GetDuration(), 3);
                timeline.RunGraph();
                WaitFor(() => completed);
                Assert.True(completed);
                // A completed render leaves the position at the end, 0.2.
                Assert.Equal(0.2, timeline.GetCurrentPosition(), 3);
                info.GetInfo(file, false, 0);
                Assert.Equal(new[] { 320, 240 }, new[] { info.Width, info.Height });
                Assert.Equal(0.2, info.VideoDuration, 3);
                Assert.False(info.HasAudio);
            }
            File.Delete(file);
        }

        [Fact]
        public void TimelineCallsFailOutOfOrder()
        {
            using (var timeline = new TimelineBuilderNET())
            {
                // Track and graph calls throw before CreateTimeline. After it, AddClip of a bare
                // relative name and Seek with no graph built both still throw.
                Assert.Throws<Exception>(() => timeline.AddVideoTrack());
                Assert.Throws<Exception>(() => timeline.RebuildGraph());
                timeline.CreateTimeline(320, 240, 15, 15);
                timeline.AddVideoTrack();
                Assert.Throws<Exception>(() => timeline.AddClip("black.jpg", 0, 1, true, true));
                Assert.Throws<Exception>(() => timeline.Seek(0));
            }
        }
    }
}
