/*
 * Webcam snapshot dialog that shows a live preview and, on request, captures one frame as a
 * 320x240 bitmap exposed through Frame. Loading the window starts the shared graph and sets up the
 * preview, either as a D3D image or a Windows Forms render window. The snapshot button subscribes
 * to the engine's frame event. The first event unsubscribes itself and copies the frame on the UI
 * thread, then sets DialogResult to true. Unloading stops the webcam.
 */
using FXCoreNET;
using System;
using System.Drawing;
using System.Windows;
using SeldaDex;

namespace Dorriro
{
	/// <summary>
	/// Interaction logic for SnapshotForm.xaml
	/// </summary>
	public partial class SnapshotForm : Window
	{
		/// <summary>
		/// Null until a frame has been captured; callers read it after the dialog returns true.
		/// </summary>
		Bitmap frame;
		public Bitmap Frame { get { return frame; } }

		App app = App.Current as App;

		public SnapshotForm()
		{
			this.InitializeComponent();

			// Without D3D image support, transparency and rounded corners are switched off.
			if (!app.UseD3DImage)
			{
				this.AllowsTransparency = false;
				this.Shdw.Margin = new Thickness(1);
				this.borderWin.BorderThickness = new Thickness(1);
				this.borderWin.CornerRadius = new CornerRadius(0);
			}

			LocalizeUI();
		}

		private void LocalizeUI()
		{
			btnSnapshot.Content = Localize.Instance.Translate("Take snapshot", app.Language);
			btnCancel.Content = Localize.Instance.Translate("Cancel", app.Language);
			txtNoWebcam.Text = Localize.Instance.Translate("Cannot connect to webcam", app.Language);

			string fontName = app.DefaultFontName;
			btnSnapshot.FontFamily = new System.Windows.Media.FontFamily(fontName);
			btnCancel.FontFamily = new System.Windows.Media.FontFamily(fontName);
			txtNoWebcam.FontFamily = new System.Windows.Media.FontFamily(fontName);

			// French uses a smaller font size on the snapshot button.
			if (app.Language == "fr-FR")
				btnSnapshot.FontSize = 11;
			
		}

		private void CloseForm()
		{
			Close();
		}

		~SnapshotForm()
		{

		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				app.Engine.SetSourceSize(app.WebcamWidth, app.WebcamHeight);
				// The graph runs only when a webcam is present. Otherwise the snapshot button is
				// disabled and the no-webcam message is shown below.
				if (app.IsWebcamAvailable)
					app.GraphBuilder.RunGraph();

				if (app.UseD3DImage)
				{
					this.imgPreview.Source = app.Engine.D3DSrcImg;
				}
				else
				{
					// Fallback preview: the engine renders straight into the hosted Windows Forms
					// control, and the WPF image is hidden.
					app.Engine.ApplyScriptlet("app/webcam.scriptlet");
					this.imgPreview.Visibility = System.Windows.Visibility.Hidden;
					this.windowsFormsHost1.Visibility = System.Windows.Visibility.Visible;
					app.Engine.SetRenderWindow(this.preview.Handle, true);
				}

				if (!app.IsWebcamAvailable)
				{
					//disable UI
					this.btnSnapshot.IsEnabled = false;

					txtNoWebcam.Visibility = System.Windows.Visibility.Visible;
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
			}
		}

		delegate void DisplayCallback(System.Windows.Media.Imaging.BitmapSource bmp);
		delegate void CaptureOneFrameFunc(Bitmap bmp);

		private void CaptureOneFrame(Bitmap bmp)
		{
			// The frame is scaled into a new 24-bit 320x240 bitmap, whatever the source size.
			frame = new Bitmap(320, 240, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			Graphics gp = Graphics.FromImage(frame);
			gp.DrawImage(bmp, new Rectangle(0, 0, frame.Width, frame.Height));
			gp.Dispose();

			//close form
			this.DialogResult = true;
		}

		private void Engine_OnFrameReceived(Bitmap frame)
		{
			System.Diagnostics.Trace.WriteLine("OnFrameReceived");
			// Unsubscribes on the first event, so each button press captures at most one frame.
			app.Engine.OnFrameReceived -= Engine_OnFrameReceived;

			//update UI
			if (frame != null)
			{
				System.Diagnostics.Trace.WriteLine("OnFrameReceived frame");
				app.Engine.NeedRawFrame = false;

				// Handed to the window's dispatcher, because setting DialogResult must happen on
				// the UI thread.
				this.Dispatcher.BeginInvoke(new CaptureOneFrameFunc(CaptureOneFrame), frame);
			}
		}

		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("SnapshowForm Unloaded");
			app.StopWebcam();
		}

		private void btnSnapshot_Click(object sender, RoutedEventArgs e)
		{
			app.Engine.OnFrameReceived += Engine_OnFrameReceived;
			// Asks the engine for raw frames, which it delivers through OnFrameReceived.
			app.Engine.NeedRawFrame = true;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
