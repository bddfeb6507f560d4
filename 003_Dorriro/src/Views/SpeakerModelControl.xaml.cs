using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SeldaDex;

namespace Dorriro.Views
{
    // Reads the scene aloud from the story's Samples\NN.mp3 (NN the scene's Index) and highlights
    // the words with the timings in Samples\NN.txt (milliseconds, a start and an end per word).
    // A clicked word plays from the story's Words folder.
    public partial class SpeakerModelControl : UserControl
    {
        private App app = (App)Application.Current;
        private MediaPlayer player = new MediaPlayer();
        /// <summary>
        /// A separate player, so a clicked word does not stop the reading.
        /// </summary>
        private MediaPlayer wordPlayer = new MediaPlayer();
        private Scene scene;
        private bool speaking = false;

        // Raised for every reading when it ends or is stopped, with MediaFailed's arguments on failure.
        public event EventHandler PlaybackCompleted;

        public SpeakerModelControl()
        {
            InitializeComponent();

            // Word highlighting starts when the media opens, not when Play is called.
            player.MediaOpened += (s, e) => textPanel.StartWordsPlayback();
            player.MediaEnded += (s, e) => EndSpeaking(EventArgs.Empty);
            player.MediaFailed += (s, e) => EndSpeaking(e);
            textPanel.WordClicked += textPanel_WordClicked;
        }

        public void LocalizeUI()
        {
            FormUtils.LocalizeElement(btnSpeak, "Listen");
            FormUtils.LocalizeElement(btnSpeakSlow, "Listen Slowly");
        }

        public void EnableSpeakButtons(bool enable)
        {
            btnSpeak.IsEnabled = enable;
            btnSpeakSlow.IsEnabled = enable;
        }

        private string SampleFile(string extension)
        {
            // SamplesFolder is joined without a separator; Index 3 gives "03.mp3", 12 gives
            // "12.txt", 100 gives "100".
            return app.CurrentProject.Story.SamplesFolder + string.Format("{0:00}", scene.Index) + extension;
        }

        public void SetSceneContent(Scene scene)
        {
            // A reading of the previous scene is ended first, raising PlaybackCompleted if one was
            // going.
            StopSpeaking();
            this.scene = scene;

            Story story = app.CurrentProject.Story;
            textPanel.DisplayedLanguage = story.Language;
            textPanel.ShowPhonetic = story.ShowPhonetic;
            textPanel.Dictionary = story.SoundWords;

            List<int> timing = new List<int>();
            string timingFile = SampleFile(".txt");
            if (File.Exists(timingFile))
            {
                // Numbers split on spaces, commas, tabs or line breaks: "0 450, 500 900" is two
                // words; a token that is not an integer throws here.
                timing = File.ReadAllText(timingFile)
                    .Split(new char[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse).ToList();
            }
            // Null content is shown as empty text; a missing timing file gives an empty list.
            textPanel.SetSceneContent(scene.Content ?? "", timing);
        }

        public void StartSpeaking()
        {
            StartSpeaking(false);
        }

        // A reading already going on is replaced, and completes with the new one.
        private void StartSpeaking(bool slow)
        {
            player.Stop();
            textPanel.EndWordsPlayback();
            // Set before the file check, so a missing file still raises PlaybackCompleted at once.
            speaking = true;

            string file = (scene != null) ? SampleFile(".mp3") : null;
            if (file == null || !File.Exists(file))
            {
                EndSpeaking(EventArgs.Empty);
                return;
            }

            textPanel.Slowdown = slow;
            player.Open(new Uri(file));
            player.Play();
            // Slow reading runs at 0.7 of normal speed, matching the panel's Slowdown.
            player.SpeedRatio = slow ? 0.7 : 1.0;
        }

        public void StopSpeaking()
        {
            EndSpeaking(EventArgs.Empty);
        }

        private void EndSpeaking(EventArgs e)
        {
            // Makes ending idempotent: PlaybackCompleted is raised once per reading, and never
            // when nothing was playing.
            if (!speaking)
                return;
            speaking = false;

            player.Stop();
            // Close lets go of the opened sample file.
            player.Close();
            textPanel.EndWordsPlayback();

            if (PlaybackCompleted != null)
                PlaybackCompleted(this, e);
        }

        private void btnSpeak_Click(object sender, RoutedEventArgs e)
        {
            StartSpeaking(false);
        }

        private void btnSpeakSlow_Click(object sender, RoutedEventArgs e)
        {
            StartSpeaking(true);
        }

        private void textPanel_WordClicked(object sender, WordClickedEventArgs e)
        {
            string file;
            // Keys must be lower case; a word with no entry plays nothing.
            if (app.CurrentProject.Story.SoundWords.TryGetValue(e.Word.ToLower(), out file))
            {
                wordPlayer.Open(new Uri(file));
                wordPlayer.Play();
            }
        }
    }
}
