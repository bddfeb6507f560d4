/*
 * Turns a built timeline into a movie file, converts between WMV and MP4 with FFMPEG, uploads the
 * result with a thumbnail, and registers the upload with the server. Publish and
 * UploadWithTranscode each put their long-running work in a ProgressForm Work delegate and then
 * show the form modally. The progress form's worker runs each delegate, which polls flags set by
 * engine or FFMPEG event handlers until the job finishes, stalls or is cancelled. Upload runs in
 * order: transcode when needed, upload the video, move the MP4 into an Upload folder, upload the
 * thumbnail, then call NotifyUpload, which returns the server-side video id.
 */
using MediaCoreNET;
using Dorriro;
using SeldaDex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using DorriRo_SDK;
using System.Collections.Specialized;
using System.Net;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Dorriro.Controllers
{
	public class PublishManager
	{
		/// <summary>
		/// Shared by Publish, which sets its profile, builds and runs its transcode graph, and
		/// subscribes to its completion event.
		/// </summary>
		TimelineBuilderNET timelineBuilder;
		/// <summary>
		/// Parent for dialogs, and the dispatcher used to show error dialogs from worker code.
		/// </summary>
		private Window owner;

		public PublishManager(TimelineBuilderNET timelineBuilder, Window owner)
		{
			this.timelineBuilder = timelineBuilder;
			this.owner = owner;
		}

		public bool Publish(string outputFile, List<PublishScene> publishScenes, Window owner)
		{
			// The output format comes from a fixed WMV profile in the profiles folder under the
			// application directory, and it must be set before the graph is built.
			timelineBuilder.SetProfileFile(AppDomain.CurrentDomain.BaseDirectory + "profiles\\wmv_640x480.prx");
			timelineBuilder.BuildTranscodeGraph(outputFile);

			//progress form
			ProgressForm form = new ProgressForm("Publish movie", "Publishing, please wait...");
			form.Owner = owner;

			bool publishCompleted = false;
			// Runs when the graph reports completion; the Work loop polls this flag to know when
			// to stop.
			GraphCompletedEventHandler graphCompleted = delegate()
			{
				publishCompleted = true;
			};
			timelineBuilder.OnGraphCompleted += graphCompleted;

			// Index of the scene currently being encoded, shown in the status text and in the
			// stall exception.
			int sceneInd = 0;
			double lastPos = 0;
			DateTime lastTime = DateTime.Now;
			bool stucked = false;
			// Read once, after the graph is built, and used as the denominator for percent
			// progress.
			double duration = timelineBuilder.GetDuration();

			form.Work +=
			delegate()
			{
				int lastProgress = 0;

				while (!publishCompleted)
				{
					double pos = timelineBuilder.GetCurrentPosition();
					Trace.WriteLine("Pos = " + pos + " Last pos " + lastPos);

					// Example: pos 12.3 with duration 60 gives 0.205, which the rounding below
					// turns into 21.
					double percent = pos / duration;

					PublishScene nextScene = null;
					if (sceneInd + 1 < publishScenes.Count)
						nextScene = publishScenes[sceneInd + 1];
					// Advances at most one scene per 10 ms poll, once the position reaches the
					// next scene's StartTime.
					if (nextScene != null && pos >= nextScene.StartTime)
					{
						Console.WriteLine("Scene: " + nextScene.Name);
						sceneInd++;
					}

					int p = (int)(percent * 100 + 0.5);
					if (p > lastProgress)
					{
						var app = Application.Current as App;
						string statusMsg = Localize.Instance.Translate("Publishing, please wait... ", app.Language);
						statusMsg +=  (sceneInd < publishScenes.Count? publishScenes[sceneInd].Name : "");
						form.Worker.ReportProgress(p, statusMsg);
					}

					System.Threading.Thread.Sleep(10);

					if (form.Worker.CancellationPending)
					{
						timelineBuilder.StopGraph();
						return;
					}

					DateTime now = System.DateTime.Now;
					// Stall detection: lastTime is reset whenever the position moves, so this
					// fires only if it has stayed the same for more than 5 seconds.
					if (pos == lastPos)
					{
						double dt = (now - lastTime).TotalSeconds;
						if (dt > 5)
						{
							Trace.WriteLine("Publish stucks @" + pos + " next scene: " + (nextScene != null? nextScene.Name : ""));
							stucked = true;
							// Leaves the loop without setting publishCompleted, so Publish returns
							// false after reporting the stall.
							break;
						}
					}
					else
						lastTime = now;

					lastPos = pos;

				} // while
			};

			//start
			DateTime time0 = DateTime.Now;

			// The graph is started before the dialog opens, so the Work loop is polling a graph
			// that is already running.
			timelineBuilder.RunGraph();
			form.ShowDialog();

			Trace.WriteLine("Publish time: " + (DateTime.Now - time0).TotalSeconds);

			//stop 
			timelineBuilder.OnGraphCompleted -= graphCompleted;
			// Called after the dialog closes, whether publishing completed, stalled or was
			// cancelled.
			timelineBuilder.StopGraph();

			if (stucked)
			{
				var app = Application.Current as App;
				// In automated mode no dialog is shown, and the stall is raised as an exception
				// naming the current scene and its output file instead.
				if (!app.AutomatedMode)
				{
					string failedMsg = Localize.Instance.Translate("Failed to publish video.", app.Language);

					failedMsg += " " + Localize.Instance.Translate("Please enable/disable dedication page an try again.", app.Language);

					new MyDialog(failedMsg, "Publish error", MessageBoxButton.OK) { Owner = owner }.ShowDialog();
				}
				else
				{
					throw new Exception("Publish stucked @ scene " + publishScenes[sceneInd].Name + publishScenes[sceneInd].ProjectScene.OutputFileName);
				}
			}

			return publishCompleted;
		}

		/// <summary>
		/// Converts one file to an MP4 beside it and blocks the calling worker thread until an
		/// FFMPEG event clears the transcoding flag. Returns true only after TranscodeCompleted,
		/// and false if FFMPEG will not start or the job is cancelled or fails.
		/// </summary>
		private bool Transcode(string filePath, BackgroundWorker worker)
		{
			string outputFile = Path.ChangeExtension(filePath, ".mp4");
			FFMPEG ffmpeg = new FFMPEG(filePath);

			bool transcoding = true;
			bool success = false;

			//You can listen to events
			ffmpeg.TranscodeCompleted += delegate(object obj, TranscodeEventArgs args) { transcoding = false; success = true; };
			ffmpeg.TranscodeCanceled += delegate(object obj, TranscodeEventArgs args) { transcoding = false; success = false; };
			ffmpeg.TranscodeFailed += delegate(object obj, TranscodeEventArgs args) 
			{ 
				transcoding = false;
				// Failure is raised off the UI thread, so the dialog is shown through the owner's
				// dispatcher.
				owner.Dispatcher.Invoke(new Action(delegate()
				{
					var d = new MyDialog(args.Error, "Transcoding Error", MessageBoxButton.OK) { Owner = owner };
					d.ShowDialog();
				}));
			};
			ffmpeg.TranscodeProgressUpdated += delegate(object obj, TranscodeEventArgs args)
			{
				worker.ReportProgress((int)(args.Progress * 100));
			};

			DateTime time0 = DateTime.Now;
			if (!ffmpeg.TranscodeAsync(outputFile, 1000, 0, 0)) return false;

			bool stopping = false;
			while (transcoding)
			{
				System.Threading.Thread.Sleep(1);

				// The stopping flag makes Cancel be called once, even though CancellationPending
				// stays true on every later poll.
				if (worker.CancellationPending && !stopping)
				{
					stopping = true;
					ffmpeg.Cancel();
				}
			}
			Trace.WriteLine("Transcode time: " + (DateTime.Now - time0).TotalSeconds);

			return success;
		}

		/// <summary>
		/// Converts each input in order, .mp4 to .wmv and anything else to .mp4, reusing one FFMPEG
		/// instance. Skipped, converted and ignored-corrupt files all count as processed, so the
		/// result is true only if the loop reached every file without breaking.
		/// </summary>
		public static bool Transcode(List<string> inputFiles, BackgroundWorker worker, int bitrate, int width, int height, bool ignoreCorruptedFile = false)
		{
			FFMPEG ffmpeg = new FFMPEG();
			bool transcoding = true;
			bool success = false;

			//You can listen to events
			ffmpeg.TranscodeCompleted += delegate(object obj, TranscodeEventArgs args) { transcoding = false; success = true; };
			ffmpeg.TranscodeCanceled += delegate(object obj, TranscodeEventArgs args) { transcoding = false; };
			ffmpeg.TranscodeFailed += delegate(object obj, TranscodeEventArgs args) { transcoding = false; };

			//percentage
			int processed = 0;
			ffmpeg.TranscodeProgressUpdated += delegate(object obj, TranscodeEventArgs args)
			{
				// Overall percentage across files. Example: the second of 4 files half done gives
				// (1 + 0.5) / 4 * 100 = 37.5, reported as 37.
				worker.ReportProgress((int)((processed + args.Progress) / inputFiles.Count * 100));
			};

			DateTime time0 = DateTime.Now;
			foreach (string inFile in inputFiles)
			{ 
				//update percentage
				worker.ReportProgress(processed * 100 / inputFiles.Count);

				//ready for transcode
				ffmpeg.InputFile = inFile;

				////transcode all *.wmv file into *.mp4 file
				//and vice versa
				string ext = ".mp4";
				if (Path.GetExtension(inFile) == ".mp4")
					ext = ".wmv";

				string outFile = Path.ChangeExtension(ffmpeg.InputFile, ext);

				//check existing files
				bool skip = false;
				if (File.Exists(outFile))
				{
					try
					{
						// An output at least as new as its input counts as already converted and
						// is skipped. This works because successful outputs get the input's write
						// time below.
						if (File.GetLastWriteTimeUtc(outFile) >= File.GetLastWriteTimeUtc(inFile))
							skip = true;
					}
					catch (Exception ex) { }
				}
				if (!skip)
				{

					// Reset for each file because the same event handlers and flags serve every
					// iteration.
					success = false;
					transcoding = true;

					bool cancelled = false;

					Trace.WriteLine("transcode " + inFile + " -> " + outFile);
					bool started = ffmpeg.TranscodeAsync(outFile, bitrate, width, height);
					if (!started)
					{
						Trace.WriteLine("Invalid Clip: " + inFile);
						if (!ignoreCorruptedFile)
							break;
					}
					else
					{
						while (transcoding)
						{
							System.Threading.Thread.Sleep(1);

							if (worker.CancellationPending && !cancelled)
							{
								cancelled = true;
								ffmpeg.Cancel();
							}
						}

						// Cancellation stops the whole batch. Because processed is not
						// incremented, the method returns false.
						if (cancelled)
							break;

						if (success)
						{
							try
							{
								File.SetLastWriteTimeUtc(outFile, File.GetLastWriteTimeUtc(inFile));
							}
							catch (Exception ex) { }
						}
						else
						{
							// A failed conversion's partial output is deleted so that the
							// timestamp check cannot later treat it as a finished conversion.
							if (File.Exists(outFile))
							{
								try
								{
									File.Delete(outFile);
								}
								catch (Exception ex) { }
							}

							if (!ignoreCorruptedFile)
								break;
							else
								Trace.WriteLine("ignore corrupted file: " + inFile);
						}
					}
				}

				processed++;

				System.Threading.Thread.Sleep(1);
			}

			Trace.WriteLine("Transcode time: " + (DateTime.Now - time0).TotalSeconds);

			return processed == inputFiles.Count;
		}

		private bool UploadFile(string file, BackgroundWorker worker, ref string url)
		{
			FileServerSDK.UploadClient client = new FileServerSDK.UploadClient(Globals.Instance.FileServerURL, Account.Instance.UserName, Account.Instance.Password);
			// When the upload returns false and the client has an Error, that error is thrown.
			// Otherwise the method reports success, and url receives the location the client
			// writes back.
			bool ret = client.UploadFile(file, null, worker, ref url);
			if (!ret && client.Error != null)
				throw client.Error;

			return true;
		}

		/// <summary>
		/// Posts project metadata and the uploaded URLs to the video endpoint. Returns the id from
		/// a reply whose status is "ok", and 0 for any other reply or an exception, which is also
		/// shown in a dialog.
		/// </summary>
		protected int NotifyUpload(string video_url, string thumb_url)
		{
			App app = (App)App.Current;
			Trace.WriteLine("Current project name: " + app.CurrentProject.Name);
			Trace.WriteLine("NotifyUpload: " + video_url + " " + thumb_url);

			//use POST 
			NameValueCollection nvc = new NameValueCollection();
			nvc.Add("usr", Account.Instance.UserName);
			nvc.Add("pw", Account.Instance.Password);
			nvc.Add("name", app.CurrentProject.Name);
			nvc.Add("url", video_url);
			nvc.Add("thumb_url", thumb_url);

			nvc.Add("story", app.CurrentProject.Story.FileID + ".moo-s");
			if(app.CurrentProject.IsRemote)
				nvc.Add("project_id", app.CurrentProject.RemoteProjectID.ToString());
			nvc.Add("story_name", app.CurrentProject.Story.Name);

			// Castings linked to a remote user are sent as friends. Those with no remote user but
			// an actor name are sent as others, and castings with both names empty are left out.
			var friends = app.CurrentProject.Castings.Where(casting => casting.RemoteUserName != "").Select(casting => casting.RemoteUserName).ToArray();
			var others = app.CurrentProject.Castings.Where(casting => casting.RemoteUserName == "" && casting.ActorName != "").Select(casting => casting.ActorName).ToArray();
			Trace.WriteLine("friends: " + String.Join(",", friends));
			Trace.WriteLine("others: " + String.Join(",", others));
			nvc.Add("friends", String.Join(",", friends));
			nvc.Add("others", String.Join(",", others));
			try
			{
				string ret = NetworkUtils.PostRequest(Globals.Instance.PostVideoURL, nvc);
				JObject reply = JObject.Parse(ret);
				if (reply["status"].ToString() == "ok")
				{
					return int.Parse(reply["id"].ToString());
				}
				else
				{
					Console.WriteLine("PostVideo failed");
					Trace.WriteLine("PostVideo failed");
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				Trace.WriteLine(ex.Message);

				owner.Dispatcher.Invoke(new Action(delegate()
				{
					var d = new MyDialog(ex.Message, "Upload Error", MessageBoxButton.OK);
					d.ShowDialog();
				}));
			}

			return 0;
		}

		private string PrepareUploadFolder(string outputFile)
		{
			// Creates an Upload subfolder next to the output file and deletes any earlier MP4 with
			// the same base name there, so the later File.Move in UploadWithTranscode does not
			// fail on an existing target.
			string uploadFolder = Path.Combine(Path.GetDirectoryName(outputFile), "Upload");
			if (!Directory.Exists(uploadFolder))
				Directory.CreateDirectory(uploadFolder);

			//clean upload folder
			string mp4 = Path.Combine(uploadFolder, Path.GetFileNameWithoutExtension(outputFile) + ".mp4");
			try
			{
				File.Delete(mp4);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}

			return uploadFolder;
		}

		public int UploadWithTranscode(string outputFile, string thumbFile)
		{
			ProgressForm form = new ProgressForm("Publish movie", "Transcoding, please wait...");
			form.Owner = owner;

			bool success = false;
			int videoID = 0;

			string uploadFolder = PrepareUploadFolder(outputFile);

			form.Work +=
			delegate()
			{
				Trace.Write("Upload ext = " + Path.GetExtension(outputFile));
				// MP4 output is uploaded as it is, and any other format is first converted to an
				// MP4 next to it.
				if(Path.GetExtension(outputFile) != ".mp4")
				{
					success = Transcode(outputFile, form.Worker);
				}
				else
				{
					success = true;
				}

				if (success)
				{
					//upload the video file
					string video_url = "";
					string thumb_url = "";

					success = UploadFile(Path.ChangeExtension(outputFile, ".mp4"), form.Worker, ref video_url);
					Trace.WriteLine("uploaded video URL: " + video_url);
					//keep mp4 file
					if (Path.GetExtension(outputFile) != ".mp4")
					{
						try
						{
							// The MP4 is moved out only when it was produced by conversion, and
							// only after its upload. A failed move is logged and does not stop the
							// thumbnail step.
							File.Move(Path.ChangeExtension(outputFile, ".mp4"),  Path.Combine(uploadFolder, Path.GetFileNameWithoutExtension(outputFile) + ".mp4"));
						}
						catch (Exception ex)
						{
							Trace.WriteLine(ex.ToString());
						}
					} 
					
					if (success)
					{
						//download thumbnail 
						if (thumbFile.StartsWith("http://") || thumbFile.StartsWith("https://"))
						{
							try
							{
								// A web thumbnail is saved in the Upload folder under the text
								// after its last '/', and an existing file with that name is
								// reused instead of downloaded again.
								string imgFile = thumbFile.Substring(thumbFile.LastIndexOf("/") + 1);
								imgFile = Path.Combine(uploadFolder, imgFile);
								if (!File.Exists(imgFile))
								{
									WebClient webClient = new WebClient();
									webClient.DownloadFile(thumbFile, imgFile);
								}

								//update output thumbnail file
								thumbFile = imgFile;
							}
							catch (Exception ex)
							{
								Trace.WriteLine(ex.Message);
								// Rethrown so the progress form records it in form.Error, which is
								// reported after the dialog closes.
								throw;
							}
						}

						//upload thumbnail
						success = UploadFile(thumbFile, form.Worker, ref thumb_url);
						Trace.WriteLine("uploaded thumbnail URL: " + thumb_url);
					}

					
					if (success)
					{
						//notify upload
						videoID = NotifyUpload(video_url, thumb_url);
					}
					else
						Trace.WriteLine("failed to upload thumbnail file");
				}
			};
			form.ShowDialog();

			// Errors escaping the Work delegate are handled here on the UI thread; videoID stays 0
			// in that case.
			if (form.Error != null)
			{
				var app = App.Current as App;
				app.HandleException(form.Error, "Upload Error", owner);
			}

			return videoID;
		}
		

	}

}
