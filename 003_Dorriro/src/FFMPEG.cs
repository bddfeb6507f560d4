/*
 * Wraps the ffmpeg executable that sits beside the application. It probes a media file, transcodes
 * it, joins clips and grabs thumbnails, each time by starting ffmpeg as a hidden child process and
 * reading its console text. GetFileInfo must run before Transcode, because it fills the duration
 * that turns each reported time= stamp into a progress fraction; TranscodeAsync calls it and then
 * runs Transcode on a new thread. The process field is shared by Transcode, MergeFiles and Cancel,
 * so Cancel kills whichever of the first two is running. The outcome of a transcode reaches
 * callers only through the events.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

#endregion

namespace Dorriro
{
    public class FFMPEG
    {
        /// <summary>
        /// Resolved against the application's base directory, not the working directory or PATH, so
        /// ffmpeg.exe must sit next to the program.
        /// </summary>
        private readonly string ffmpegPath = AppDomain.CurrentDomain.BaseDirectory + "ffmpeg.exe";
        private int audioBitRate;
        /// <summary>
        /// Stays "?" (and the numeric stream fields stay 0) when ffmpeg's report has no matching
        /// audio or video stream line.
        /// </summary>
        private string audioCodec = "?";
        private long fileSize;
        private string freq = "?";
        /// <summary>
        /// Length in seconds parsed from ffmpeg's Duration line: -1 when that line is absent, 0
        /// before any probe. Transcode divides each stream time by it.
        /// </summary>
        private double duration;
        private string inputFile = "";
        /// <summary>
        /// The running transcode or merge process, which Cancel kills. Transcode resets it to null
        /// after exit, so a later Cancel does nothing.
        /// </summary>
        private Process process;
        private int videoBitRate;
        private string videoCodec = "?";

        private int frameWidth;
        private int frameHeight;

        public FFMPEG(string inputFile)
        {
            this.inputFile = inputFile;
        }

        public FFMPEG()
        {
        }

        public string AudioCodec
        {
            get { return audioCodec; }
        }

        public string Freq
        {
            get { return freq; }
        }

        public int AudioBitRate
        {
            get { return audioBitRate; }
        }

        public string VideoCodec
        {
            get { return videoCodec; }
        }

        public int VideoBitRate
        {
            get { return videoBitRate; }
        }

        public int FrameWidth
        {
            get { return frameWidth; }
        }

        public int FrameHeight
        {
            get { return frameHeight; }
        }

        


        public long FileSize
        {
            get { return fileSize; }
        }

        public string InputFile
        {
            get { return inputFile; }
            set { inputFile = value; }
        }

        public double Duration
        {
            get { return duration; }
        }

        /// <summary>
        /// Completed is raised when the final progress exceeds 0.95, Canceled when it does not, and
        /// Failed when an exception escapes Transcode's try block. Progress updates are raised from
        /// process I/O threads, not the caller's thread.
        /// </summary>
        public event EventHandler<TranscodeEventArgs> TranscodeCompleted;

        public event EventHandler<TranscodeEventArgs> TranscodeProgressUpdated;

        public event EventHandler<TranscodeEventArgs> TranscodeFailed;

        public event EventHandler<TranscodeEventArgs> TranscodeCanceled;

        /// <summary>
        /// Runs ffmpeg -i with no output file, which makes ffmpeg print its stream report and exit.
        /// FileInfo.Length throws for a missing file before ffmpeg is ever started.
        /// </summary>
        public void GetFileInfo()
        {
            Trace.WriteLine("GetFileInfo: " + inputFile);
            // get file size
            var fileInfo = new FileInfo(inputFile);
            fileSize = fileInfo.Length;

            // get video & audio streams info
            var processStartInfo = new ProcessStartInfo(ffmpegPath);
            processStartInfo.UseShellExecute = false;
            processStartInfo.ErrorDialog = false;
            processStartInfo.Arguments = "-i \"" + inputFile + "\"";
            processStartInfo.CreateNoWindow = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.RedirectStandardInput = false;
            processStartInfo.RedirectStandardOutput = true;

            var ffmpeg = new Process();
            ffmpeg.StartInfo = processStartInfo;
            ffmpeg.Start();

            // Both streams are read while ffmpeg runs, so a report longer than the pipe buffer
            // cannot block it.
            var output = ffmpeg.StandardOutput.ReadToEndAsync();
            var errors = ffmpeg.StandardError.ReadToEndAsync();
            ffmpeg.WaitForExit();

            var outputText = output.Result;
            // ffmpeg writes this report to standard error, so standard output is normally empty
            // and the error text is used instead.
            if (outputText == "")
                outputText = errors.Result;
            ffmpeg.Close();

            // Example: ", Audio: aac, 44100 Hz, stereo, fltp, 128 kb/s" gives codec "aac", freq
            // "44100" and bitrate 128. Singleline lets .*? cross line breaks, so the bitrate is
            // the first number before "kb/s" after the frequency, wherever it falls.
            var regexText = @":\s*Audio:\s*(?<codec>[^,]*),\s*(?<freq>\d+).*?\s+(?<bitrate>\d+)\s+kb/s";
            var re_stream = new Regex(regexText, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            var m_stream = re_stream.Match(outputText);
            if (m_stream.Success)
            {
                audioCodec = m_stream.Groups["codec"].Value;
                freq = m_stream.Groups["freq"].Value;
                audioBitRate = int.Parse(m_stream.Groups["bitrate"].Value);
            }

            // Example: "Video: h264 (High), yuv420p, 1280x720, 2500 kb/s" gives codec "h264
            // (High)", width 1280, height 720 and bitrate 2500. The codec group stops at the first
            // comma.
            regexText = @":\s*Video:\s*(?<codec>[^,]*).*?\s+(?<width>\d+)x(?<height>\d+).*?\s+(?<bitrate>\d+)\s+kb/s";
            re_stream = new Regex(regexText, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            m_stream = re_stream.Match(outputText);
            if (m_stream.Success)
            {
                videoCodec = m_stream.Groups["codec"].Value;
                // Parse failures are swallowed. Fields parsed before the failing one keep their
                // new values, and the later ones keep their previous values.
                try
                {
                    videoBitRate = int.Parse(m_stream.Groups["bitrate"].Value);
                    frameWidth = int.Parse (m_stream.Groups["width"].Value);
                    frameHeight = int.Parse(m_stream.Groups["height"].Value);
                }
                catch (Exception)
                {

                }
            }
            duration = GetDuration(outputText);
        }

        /// <summary>
        /// Converts a matched h:m:s.frac stamp to seconds, treating the fraction digits as
        /// hundredths: 01:02:03.45 gives 3600 + 120 + 3 + 0.45 = 3723.45. A failed match returns
        /// -1, which callers read as "no time".
        /// </summary>
        private double GetTime(Match m)
        {
            if (m.Success)
            {
                var h = int.Parse(m.Groups["h"].Value);
                var min = int.Parse(m.Groups["m"].Value);
                var s = int.Parse(m.Groups["s"].Value);
                var ms = int.Parse(m.Groups["ms"].Value);

                return h*3600 + min*60 + s + ms*0.01;
            }
            return -1;
        }

        private double GetDuration(string output)
        {
            var reDuration = new Regex(
                @"Duration:\s*(?<h>\d+):(?<m>\d+):(?<s>\d+)\.(?<ms>\d*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            var mResult = reDuration.Match(output);
            // Also stores the result in the duration field, so GetFileInfo's assignment and this
            // one agree.
            duration = GetTime(mResult);
            return duration;
        }

        /// <summary>
        /// Reads the time= stamp from one line of ffmpeg's output. Null arrives when a redirected
        /// stream closes, and lines without time= give -1.
        /// </summary>
        private double GetStreamTime(string output)
        {
            if (output == null)
                return -1;

            var reTime = new Regex(@"time=(?<h>\d+):(?<m>\d+):(?<s>\d+)\.(?<ms>\d*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var mResult = reTime.Match(output);
            return GetTime(mResult);
        }

        /// <summary>
        /// Can be called from any thread while Transcode waits. The killed run ends with low
        /// progress, so Transcode then raises TranscodeCanceled. Any exception from Kill is only
        /// traced.
        /// </summary>
        public void Cancel()
        {
            try
            {
                if (process != null)
                {
                    process.Kill();
                    Trace.WriteLine("killed process");
                }
            }
            catch (Exception exp)
            {
                Trace.WriteLine(exp.ToString());
            }
        }

        /// <summary>
        /// Blocks the calling thread until ffmpeg exits, and returns true only when the last
        /// reported progress passed 0.95. It needs duration set by GetFileInfo first. bitRate is in
        /// kb/s, and audio is always 128k.
        /// </summary>
        public bool Transcode(string outputFile, int bitRate, int width, int height)
        {
            ProcessStartInfo processStartInfo;
            try
            {
                processStartInfo = new ProcessStartInfo(ffmpegPath);
                processStartInfo.UseShellExecute = false;
                processStartInfo.ErrorDialog = false;

                // The comparison is case-sensitive. ".mp4" takes the baseline-profile branch,
                // which ignores width and height; ".MP4" and every other extension take the branch
                // below, with a fixed rate of 25 fps.
                if (Path.GetExtension(outputFile) == ".mp4")
                {
                    processStartInfo.Arguments = string.Format(
    "-i \"{0}\" -y -profile:v baseline -b:v {1}k -b:a 128k -preset fast \"{2}\"",
    inputFile, bitRate, outputFile);
                }
                else
                {
                    // The frame size is forced only when both dimensions are positive; otherwise
                    // ffmpeg keeps the source size.
                    if (width > 0 && height > 0)
                    {
                        processStartInfo.Arguments =
                        string.Format("-i \"{0}\" -y -b:v {1}k -b:a 128k -s {2}x{3} -r 25 \"{4}\"", inputFile, bitRate, width, height,
                                      outputFile);
                    }
                    else
                    {
                        processStartInfo.Arguments =
                        string.Format("-i \"{0}\" -y -b:v {1}k -b:a 128k -r 25 \"{2}\"", inputFile, bitRate,
                                      outputFile);
                    }
                }
                Trace.WriteLine("arguments: " + processStartInfo.Arguments);

                processStartInfo.CreateNoWindow = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardInput = false;
                processStartInfo.RedirectStandardOutput = true;

                process = new Process();
                process.StartInfo = processStartInfo;

                // Written by both data handlers on I/O threads and read after WaitForExit. It
                // holds the last time/duration ratio: for example, 57 s over a 60 s duration gives
                // 0.95, which is still not above the success threshold.
                var progress = 0.0;

                process.OutputDataReceived += (obj, args) =>
                    {
                        var time = GetStreamTime(args.Data);
                        if (time > 0 && TranscodeProgressUpdated != null)
                        {
                            progress = time/duration;
                            if (TranscodeProgressUpdated != null)
                                TranscodeProgressUpdated(this, new TranscodeEventArgs {Progress = progress});
                        }
                    };

                // ffmpeg prints its time= progress lines on standard error, so this handler
                // normally drives progress. Every line is also traced.
                process.ErrorDataReceived += (obj, args) =>
                    {
                        var time = GetStreamTime(args.Data);
                        Trace.WriteLine("FFMPEG - Error: " + args.Data);

                        Trace.WriteLine("stream time: " + time);

                        if (time > 0 && TranscodeProgressUpdated != null)
                        {
                            progress = time/duration;
                            if (TranscodeProgressUpdated != null)
                                TranscodeProgressUpdated(this, new TranscodeEventArgs {Progress = progress});
                        }                        
                    };



                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // WaitForExit with no timeout also waits for the asynchronous readers to reach end
                // of stream, so progress holds its final value once this returns.
                process.WaitForExit();

                Trace.WriteLine("Transcode process completed @ " + progress);

                process.Close();
                process = null;

                // A killed or early-ending run stays at or below 0.95, so it is reported as
                // canceled rather than completed.
                if (progress > 0.95)
                {
                    if (TranscodeCompleted != null)
                        TranscodeCompleted(this, new TranscodeEventArgs {Progress = progress});
                }
                else
                {
                    if (TranscodeCanceled != null)
                        TranscodeCanceled(this, new TranscodeEventArgs {Progress = progress});
                }

                return progress > 0.95;
            }
            catch (Exception exp)
            {
                // Covers errors such as Process.Start failing when ffmpeg.exe is missing. The
                // event carries only the exception message.
                Trace.WriteLine(exp.ToString());
                if (TranscodeFailed != null)
                    TranscodeFailed(this, new TranscodeEventArgs {Failed = true, Error = exp.Message});

                return false;
            }
        }

        /// <summary>
        /// Probes the file on the caller's thread, then starts Transcode on a new foreground thread
        /// and returns at once. True means only that the thread started; the outcome arrives
        /// through the events. Returns false without starting when the duration is 0 or -1.
        /// </summary>
        public bool TranscodeAsync(string outputFile, int bitRate, int width = 0, int height = 0)
        {
            GetFileInfo();
            if (duration <= 0) return false;

            Trace.WriteLine("Transcode => " + outputFile);
            var entryPoint = new ThreadStart(() => Transcode(outputFile, bitRate, width, height));

            var thread = new Thread(entryPoint);
            thread.Start();

            return true;
        }

        /// <summary>
        /// Joins the files into outputFile with ffmpeg's concat demuxer, using a temporary list
        /// file with one "file '...'" line per input. It blocks until ffmpeg exits and reports
        /// nothing beyond trace output.
        /// </summary>
        public void MergeFiles(List<string> files, string outputFile)
        {
            var tempFile = Path.GetTempFileName();

            var sw = new StreamWriter(tempFile);
            foreach (var file in files)
            {
                // A quote inside a path closes the quoted string, adds an escaped quote and
                // reopens it: it's.mp4 becomes 'it'\''s.mp4'.
                // Relative paths are made full here, as ffmpeg resolves them against the list
                // file's (temp) folder.
                sw.WriteLine("file '" + Path.GetFullPath(file).Replace("'", "'\\''") + "'");
            }
            sw.Close();

            Trace.WriteLine("Temp File: " + tempFile);
            {
                var processStartInfo = new ProcessStartInfo(ffmpegPath);
                processStartInfo.UseShellExecute = false;
                processStartInfo.ErrorDialog = false;
                // -c copy joins the streams without re-encoding, so the clips need matching codecs
                // and parameters. -safe 0 lets the list name absolute paths.
                processStartInfo.Arguments = string.Format("-f concat -safe 0 -y -i \"{0}\" -c copy \"{1}\"", tempFile, outputFile);
                Trace.WriteLine("arguments: " + processStartInfo.Arguments);

                processStartInfo.CreateNoWindow = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardInput = false;
                processStartInfo.RedirectStandardOutput = true;

                process = new Process();
                process.StartInfo = processStartInfo;

                process.ErrorDataReceived += (obj, args) => Trace.WriteLine(args.Data);
                process.OutputDataReceived += (obj, args) => Trace.Write(args.Data);

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                process.WaitForExit();

                process.Close();
                // Deleted only after ffmpeg has exited, because ffmpeg reads the list while it
                // runs.
                File.Delete(tempFile);
                Trace.WriteLine("merge files completed");
            }
        }


        /// <summary>
        /// Writes one frame from about one second into videoFile to thumbFile, scaled to maxHeight
        /// pixels high; width -1 lets ffmpeg keep the aspect ratio. It uses a local process, so
        /// Cancel cannot stop it.
        /// </summary>
        public void GenerateThumbnail(string videoFile, string thumbFile, int maxHeight)
        {
            var processStartInfo = new ProcessStartInfo(ffmpegPath);
            processStartInfo.UseShellExecute = false;
            processStartInfo.ErrorDialog = false;
            processStartInfo.CreateNoWindow = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.RedirectStandardInput = false;
            processStartInfo.RedirectStandardOutput = true;

            // Because -ss comes after -i, ffmpeg decodes up to the one-second point instead of
            // seeking in the input.
            processStartInfo.Arguments = "-i \"" + videoFile + "\" -y -vframes 1 -ss 00:00:01 -filter:v scale=\"-1:" + maxHeight
                + "\" \"" + thumbFile + "\"";
            Trace.WriteLine(processStartInfo.Arguments);

            var process = new Process();
            process.StartInfo = processStartInfo;

            process.ErrorDataReceived += (obj, args) => Trace.WriteLine(args.Data);
            process.OutputDataReceived += (obj, args) => Trace.Write(args.Data);

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            process.WaitForExit();
            process.Close();
        }


    }
}
