/*
 * Exercises the FFMPEG wrapper against real clips that a system ffmpeg writes into a temporary
 * folder. xUnit creates a new class instance for each test, so the constructor and Dispose give
 * every test its own folder and remove it afterwards. Each test gets its input from MakeClip,
 * which fails the test when ffmpeg exits with an error. The tests cover reading stream info,
 * asynchronous and synchronous transcoding with their four events, merging clips and thumbnail
 * scaling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Dorriro.Tests
{
    public class FFMPEGTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so folders from earlier or
        /// concurrent runs never share a name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ffmpeg_" + Guid.NewGuid().ToString("N"));

        // FFMPEG runs BaseDirectory + "ffmpeg.exe".
        static FFMPEGTests()
        {
            // Runs once for the class, before the first test instance is built.
            TestHost.EndBaseDirectoryWithSeparator();
        }

        public FFMPEGTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete removes every clip and output the test wrote.
            Directory.Delete(dir, true);
        }

        // A 2 s 320x240 clip with a tone, made by Debian's ffmpeg.
        private string MakeClip(string name, string codecs)
        {
            string file = Path.Combine(dir, name);
            // There are two lavfi inputs: a 2 s test pattern at 25 fps (50 frames) and a 2 s 440
            // Hz sine. The codecs text is spliced in as raw arguments, -y overwrites, and -nostdin
            // keeps ffmpeg from waiting on the console. The output path is quoted so that it stays
            // a single argument.
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -v error -f lavfi -i testsrc=size=320x240:rate=25:duration=2 " +
                "-f lavfi -i sine=frequency=440:duration=2 " + codecs + " -y \"" + file + "\"") { UseShellExecute = false });
            // ExitCode can only be read once the process has exited.
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return file;
        }

        private string MakeWmv(string name)
        {
            // WMV2 video with WMA v2 audio is the input format the info and transcode tests check
            // for.
            return MakeClip(name, "-c:v wmv2 -b:v 500k -c:a wmav2 -b:a 64k");
        }

        [Fact]
        public void GetFileInfoReadsCodecsFrameSizeAndDuration()
        {
            var ffmpeg = new FFMPEG(MakeWmv("a.wmv"));
            ffmpeg.GetFileInfo();

            Assert.StartsWith("wmv2", ffmpeg.VideoCodec);
            Assert.StartsWith("wmav2", ffmpeg.AudioCodec);
            // Freq is compared as text, and 44100 is the sine source's default sample rate.
            Assert.Equal("44100", ffmpeg.Freq);
            Assert.Equal(320, ffmpeg.FrameWidth);
            Assert.Equal(240, ffmpeg.FrameHeight);
            // The range allows for container rounding around the 2 s sources.
            Assert.InRange(ffmpeg.Duration, 1.9, 2.2);
            Assert.True(ffmpeg.FileSize > 0);
        }

        [Fact]
        public void GetFileInfoReadsAReportLongerThanThePipeBuffer()
        {
            // A comment of 4000 lines makes ffmpeg's report far longer than a pipe holds.
            var lines = new string[4000];
            for (int i = 0; i < lines.Length; i++)
                lines[i] = "note " + i;
            // All 4000 lines, joined by newlines, go in as one quoted -metadata value.
            var ffmpeg = new FFMPEG(MakeClip("long.mkv", "-c:v libx264 -c:a aac -metadata comment=\"" + string.Join("\n", lines) + "\""));

            // GetFileInfo runs on a background thread so that a hang fails the 60 s Join instead
            // of stalling the run. IsBackground lets the process exit even if the thread never
            // returns.
            var thread = new Thread(ffmpeg.GetFileInfo) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(60000));
            Assert.InRange(ffmpeg.Duration, 1.9, 2.2);
        }

        [Fact]
        public void TranscodeWritesMp4AndRaisesCompleted()
        {
            string output = Path.Combine(dir, "a.mp4");
            var ffmpeg = new FFMPEG(MakeWmv("a.wmv"));
            var done = new ManualResetEvent(false);
            bool completed = false, progressed = false;
            // Canceled and Failed also set the event so the wait ends on any outcome, but only
            // Completed sets the flag checked below.
            ffmpeg.TranscodeProgressUpdated += (s, e) => progressed = true;
            ffmpeg.TranscodeCompleted += (s, e) => { completed = true; done.Set(); };
            ffmpeg.TranscodeCanceled += (s, e) => done.Set();
            ffmpeg.TranscodeFailed += (s, e) => done.Set();

            // TranscodeAsync returns true once it has started, and the result arrives later
            // through the events.
            Assert.True(ffmpeg.TranscodeAsync(output, 1000));
            Assert.True(done.WaitOne(60000));

            Assert.True(completed);
            Assert.True(progressed);
            // A fresh instance re-reads the output to confirm it is now H.264 and still about 2 s
            // long.
            var info = new FFMPEG(output);
            info.GetFileInfo();
            Assert.StartsWith("h264", info.VideoCodec);
            Assert.InRange(info.Duration, 1.9, 2.2);
        }

        [Fact]
        public void TranscodeOfMissingInputEndsWithoutSuccess()
        {
            string output = Path.Combine(dir, "b.mp4");
            var ffmpeg = new FFMPEG(Path.Combine(dir, "missing.wmv"));
            var raised = new List<string>();
            ffmpeg.TranscodeCompleted += (s, e) => raised.Add("completed");
            ffmpeg.TranscodeCanceled += (s, e) => raised.Add("canceled");
            ffmpeg.TranscodeFailed += (s, e) => raised.Add("failed");

            // With a missing input the synchronous Transcode returns false, raises only Canceled
            // (not Failed) and writes no file.
            Assert.False(ffmpeg.Transcode(output, 1000, 0, 0));
            Assert.Equal(new[] { "canceled" }, raised);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void TranscodeAsyncDoesNotStartWithoutDuration()
        {
            string input = Path.Combine(dir, "broken.wmv");
            // Plain text has no readable duration, so TranscodeAsync refuses to start and returns
            // false.
            File.WriteAllText(input, "not a video");
            var ffmpeg = new FFMPEG(input);

            Assert.False(ffmpeg.TranscodeAsync(Path.Combine(dir, "broken.mp4"), 1000));
        }

        [Fact]
        public void MergeFilesJoinsClips()
        {
            string codecs = "-c:v libx264 -pix_fmt yuv420p -c:a aac";
            // Both clips share the same codecs, and the apostrophe in the second name tests how
            // MergeFiles quotes paths.
            var files = new List<string> { MakeClip("one.mp4", codecs), MakeClip("it's.mp4", codecs) };
            string output = Path.Combine(dir, "merged.mp4");
            // A path relative to the caller's folder.
            string relative = "merge_" + Guid.NewGuid().ToString("N") + ".mp4";
            // The third entry is a relative path in the working folder, and the finally block
            // deletes it even when MergeFiles throws.
            File.Copy(files[0], relative);
            files.Add(relative);

            try
            {
                new FFMPEG().MergeFiles(files, output);
            }
            finally
            {
                File.Delete(relative);
            }

            var info = new FFMPEG(output);
            info.GetFileInfo();
            // Three 2 s clips add up to about 6 s.
            Assert.InRange(info.Duration, 5.7, 6.6);
        }

        [Fact]
        public void GenerateThumbnailWritesScaledFrame()
        {
            string thumb = Path.Combine(dir, "thumb.png");

            // The last argument is the thumbnail height. With 320x240 in, the 4:3 ratio is kept,
            // so 60 × 320 / 240 = 80 wide, as the assertions expect.
            new FFMPEG().GenerateThumbnail(MakeWmv("a.wmv"), thumb, 60);

            // PNG header: width and height, big-endian, at bytes 16 and 20.
            byte[] png = File.ReadAllBytes(thumb);
            // Reads the four bytes at 16–19 as one big-endian integer.
            Assert.Equal(80, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            Assert.Equal(60, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
        }
    }
}
