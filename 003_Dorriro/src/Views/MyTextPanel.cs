/*
 * Lays out scene text as one TextBlock per character, with one sub-panel per text line, and
 * highlights the characters in step with narration timing. SetSceneContent picks a layout by
 * language. Chinese text gets one block per character with optional phonetics, Tamil gets one
 * wrapped block, and the default path splits the text into words. The Chinese and default paths
 * build charsTiming, a start time per character, matched index for index with textBlocks.
 * StartWordsPlayback runs a 10 ms timer that gives a fading yellow background to every character
 * whose time has passed. EndWordsPlayback highlights whatever is left and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dorriro.Properties;
using SeldaDex;

namespace Dorriro.Views
{
  public class MyTextPanel : StackPanel
  {
    private List<TextBlock> textBlocks = new List<TextBlock>();
    private List<int> charsTiming = new List<int>();
    private int currentChar;
    private DateTime readingStartTime;
    private string language = "en-US";
    private System.Windows.Forms.Timer wordPlaybackTimer = new System.Windows.Forms.Timer();
    private System.Windows.Media.FontFamily font;

    public string DisplayedLanguage
    {
      // The font chosen here is handed to each sub-panel when it is created, so the language must
      // be set before SetSceneContent.
      set
      {
        language = value;

        if (language.StartsWith("zh"))
          font = new FontFamily("SimSun");
        else
          font = new FontFamily("Comic Sans MS");
      }
    }
    public bool ShowPhonetic { get; set; }
    public bool Slowdown { get; set; }
    /// <summary>
    /// Read by AddWordClickHandler at the end of SetSceneContent, so it must be assigned before
    /// content is set; keys are looked up in lower case.
    /// </summary>
    public Dictionary<string, string> Dictionary;

    public MyTextPanel()
      : base()
    {
      Slowdown = false;
      ShowPhonetic = false;

      wordPlaybackTimer.Interval = 10;
      wordPlaybackTimer.Tick += new EventHandler(wordPlaybackTimer_Tick);
    }

    public void SetSceneContent(string content, List<int> wordsTiming)
    {
      if (Localize.Instance.IsChinese(language))
      {
        SetSceneChineseContent(content, wordsTiming);
      }
      else if (Localize.Instance.IsTamil(language))
      {
        SetSceneTamilContent(content, wordsTiming);
      }
      else
      {
        SetSceneContentDefault(content, wordsTiming);
      }

      // Runs for every layout, but only sub-panel children that are StackPanels with a Tag get a
      // handler.
      AddWordClickHandler();
    }


    protected void SetSceneContentDefault(string content, List<int> wordsTiming)
    {
      Children.Clear();
      textBlocks.Clear();

      List<int> startOffs = new List<int>();
      List<int> endOffs = new List<int>();
      // wordsTiming holds pairs of start and end times, one pair per word, so an even count is
      // expected.
      for (int i = 0; i < wordsTiming.Count; i += 2)
      {
        startOffs.Add(wordsTiming[i]);
        endOffs.Add(wordsTiming[i + 1]);
      }

      // Every character starts at -1, which is earlier than any elapsed time, so characters
      // without word timing are highlighted at once.
      charsTiming = new List<int>();
      for (int i = 0; i < content.Length; i++)
        charsTiming.Add(-1);

      int index = 0;
      string wordText = "";
      string lastText = "";
      MySubTextPanel panel = new MySubTextPanel(language, font);
      Children.Add(panel);
      // Any '|' in the content sends words down the Malay path; '|' also counts as a word
      // character, so it stays inside words.
      bool isSplitter = content.Contains("|");

      for (int i = 0; i < content.Length; i++)
      {
        if (IsAlphaNumeric(content[i]))
        {
          // Separator text gathered so far is flushed before a word begins, so words and
          // separators alternate in the panel.
          panel.AddText(lastText, false, textBlocks);
          lastText = "";
          wordText += content[i];
        }
        else
        {
          if (Localize.Instance.IsMalay(language) && isSplitter != false)
          {
            panel.AddTextMalay(wordText, true, textBlocks);
          }
          else
          {
            panel.AddText(wordText, true, textBlocks);
          }
          if (wordText != "")
          {
            // Words beyond the supplied timing pairs keep -1 for their characters.
            if (index < startOffs.Count)
            {
              // Splits the word's span over its length plus one. For "cat" from 1000 to 1400 ms
              // the step is 400 / 4 = 100, so the letters start at 1000, 1100 and 1200.
              int duration = (endOffs[index] - startOffs[index]) / (wordText.Length + 1);
              // i points at the separator just after the word, so this is the index of the word's
              // first letter.
              int j = i - wordText.Length;
              int t = 0;
              while (j < i)
              {
                charsTiming[j] = startOffs[index] + duration * t;
                j++;
                t++;
              }

              index++;
            }
          }
          wordText = "";

          if (content[i] == '\n')
          {
            panel.AddText(lastText, false, textBlocks);
            lastText = "";
            // A block that is never shown stands for the break, so textBlocks keeps the same
            // index per character as charsTiming.
            textBlocks.Add(new TextBlock());
            panel = new MySubTextPanel(language, font);
            panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            Children.Add(panel);
          }
          else
            lastText += content[i];
        }
      }

      // Flushes a word and separator text still pending when the content ends.
      panel.AddText(wordText, true, textBlocks);
      panel.AddText(lastText, false, textBlocks);

      // With no complete timing pair, charsTiming is emptied, so StartWordsPlayback finds no
      // positive time and does not start the timer.
      if (wordsTiming.Count < 2)
        charsTiming = new List<int>();
    }

    /// <summary>
    /// Shows the whole text in one wrapped block and adds nothing to textBlocks, so playback has no
    /// blocks to highlight.
    /// </summary>
    protected void SetSceneTamilContent(string content, List<int> wordsTiming)
    {
      textBlocks.Clear();

      MySubTextPanel panel = new MySubTextPanel(language, font);
      Children.Clear();
      Children.Add(panel);

      TextBlock block = new TextBlock();
      block.Text = content;
      block.FontSize = 22;
      block.TextWrapping = System.Windows.TextWrapping.Wrap;

      panel.Children.Add(block);
    }

    protected void SetSceneChineseContent(string content, List<int> wordsTiming)
    {
      textBlocks.Clear();

      MySubTextPanel panel = new MySubTextPanel(language, font);
      Children.Clear();
      Children.Add(panel);

      List<string> phoneticList;
      // phoneticList is indexed by position in the returned string, which is why the layout walks
      // str rather than content.
      string str = TextUtils.ExtractChineseWords(content, out phoneticList);
      charsTiming = new List<int>(str.Length);
      int timeIndex = 0;

      charsTiming = new List<int>();
      for (int i = 0; i < str.Length; i++)
        charsTiming.Add(-1);

      for (int i = 0; i < str.Length; i++)
      {
        if (str[i] == '\n')
        {
          // A block that is never shown stands for the break, so textBlocks keeps the same
          // index per character as charsTiming.
          textBlocks.Add(new TextBlock());
          panel = new MySubTextPanel(language, font);
          panel.HorizontalAlignment = HorizontalAlignment.Stretch;
          Children.Add(panel);
        }
        else
        {


          TextBlock block = new TextBlock();


          block.Text = str[i] + "";
          block.HorizontalAlignment = HorizontalAlignment.Center;
          block.FontFamily = font;
          block.FontSize = 22;

          StackPanel subPanel = new StackPanel();
          subPanel.Orientation = System.Windows.Controls.Orientation.Vertical;

          subPanel.Children.Add(block);

          if (ShowPhonetic)
          {
            TextBlock pinyinBlock = new TextBlock();
            pinyinBlock.FontSize = 16;
            pinyinBlock.Text = phoneticList[i];
            pinyinBlock.Foreground = Brushes.DarkBlue;
            pinyinBlock.HorizontalAlignment = HorizontalAlignment.Center;
            subPanel.Children.Add(pinyinBlock);
          }

          subPanel.Margin = new Thickness(3);

          panel.Children.Add(subPanel);
          textBlocks.Add(block);
        }

        // Each character takes the start time at timeIndex. The index moves on by one pair unless
        // the next character is punctuation, which then shares the current time. With "你好。" and
        // timing [0,300,300,600], the characters get 0, 300 and 300.
        if (wordsTiming.Count > 0)
        {
          charsTiming[i] = wordsTiming[timeIndex];
          if (i + 1 < str.Length)
          {
            string splitterChars = "。？，！?,.";
            if (splitterChars.IndexOf(str[i + 1]) < 0)
            {
              timeIndex += 2;
            }


          }

          // Once the pairs run out, the index is clamped to the last value, so any remaining
          // characters all reuse it.
          if (timeIndex >= wordsTiming.Count)
          {
            timeIndex = wordsTiming.Count - 1;
          }

        }
      }
    }

    /// <summary>
    /// Letters, digits, apostrophe, hyphen and '|' count as word characters; anything else,
    /// including non-ASCII letters, separates words.
    /// </summary>
    bool IsAlphaNumeric(char ch)
    {
      if (('a' <= ch && ch <= 'z') ||
        ('A' <= ch && ch <= 'Z') ||
        ch == '\'' ||
        ch == '-' ||
        ch == '|' ||
        ('0' <= ch && ch <= '9'))
      {
        return true;
      }

      return false;
    }

    public void AddWordClickHandler()
    {
      //Add mouse click handler

      foreach (MySubTextPanel panel in Children)
      {
        foreach (System.Windows.UIElement block in panel.Children)
        {
          if (block is System.Windows.Controls.StackPanel)
          {
            System.Windows.Controls.Panel wordPanel = block as System.Windows.Controls.Panel;
            if (wordPanel.Tag != null)
            {
              string word = (wordPanel.Tag as string).ToLower();
              if (Dictionary.ContainsKey(word))
              {
                wordPanel.Cursor = System.Windows.Input.Cursors.Hand;
                wordPanel.MouseLeftButtonUp += new MouseButtonEventHandler(wordPanel_MouseLeftButtonUp);
              }
              else if (word.Trim(new char[]{' ', ',', '.', ';', '?', '!'}) != "")
              {
                Trace.WriteLine("Dictionary not found: " + word);
              }
            }
          }
        }
      }
    }

    public EventHandler<WordClickedEventArgs> WordClicked;

    public void StartWordsPlayback()
    {
      currentChar = 0;

      readingStartTime = DateTime.Now;

      // Only a strictly positive time enables the timer, so timing made only of zeros and -1 never
      // starts playback.
      bool hasTiming = charsTiming.Where(t => t > 0).Count() > 0;
      if (hasTiming)
      {
        Trace.WriteLine("Start WordPlaybackTimer charsTiming " + charsTiming.Count);
        wordPlaybackTimer.Enabled = true;
      }
    }

    public void EndWordsPlayback()
    {
      // Acts only if playback has started and not yet reached the end. It then gives every
      // remaining block one shared fading brush, so they all fade together.
      if (currentChar > 0 &&
        currentChar < charsTiming.Count)
      {
        //Floor out old highlight styles immediately
        SolidColorBrush brushColor = new SolidColorBrush();
        // The animation starts from Yellow, so this Blue is not what shows while it runs.
        brushColor.Color = Colors.Blue;

        ColorAnimation anim = new ColorAnimation();
        anim.From = Colors.Yellow;
        anim.To = Colors.Transparent;
        anim.Duration = TimeSpan.FromMilliseconds(4000);
        brushColor.BeginAnimation(SolidColorBrush.ColorProperty, anim);

        for (int i = currentChar; i < charsTiming.Count && i < textBlocks.Count; i++)
        {
          textBlocks[i].Background = brushColor;
        }
      }

      wordPlaybackTimer.Enabled = false;
    }
    private void wordPlaybackTimer_Tick(object sender, EventArgs e)
    {
      TimeSpan ts = DateTime.Now - readingStartTime;

      int delay = 0;
      double speed = 1;

      // Slowdown scales elapsed time by 0.7, so a character timed at 700 ms lights up after about
      // 1000 ms of real time.
      if (Slowdown) speed = 0.7;

      // Several characters can be highlighted in one tick if their times have all passed; the
      // blocks that stand for line breaks are coloured too but are never shown.
      while (currentChar < charsTiming.Count &&
        currentChar < textBlocks.Count &&
        charsTiming[currentChar] < (int)((ts.TotalMilliseconds + delay) * speed))
      {
        SolidColorBrush brushColor = new SolidColorBrush();
        brushColor.Color = Colors.Blue;

        ColorAnimation anim = new ColorAnimation();
        anim.From = Colors.Yellow;
        anim.To = Colors.Transparent;
        anim.Duration = TimeSpan.FromMilliseconds(4000);
        brushColor.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        textBlocks[currentChar].Background = brushColor;

        currentChar++;
      }
    }

    private void wordPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      Panel wordPanel = (Panel)sender;
      // The Tag is passed on in its original case, although the dictionary lookup used the
      // lower-case form.
      string word = (string)wordPanel.Tag;
      try
      {
        SolidColorBrush brushColor = new SolidColorBrush();

        ColorAnimation anim = new ColorAnimation();
        anim.From = Colors.Yellow;
        anim.To = Colors.Transparent;
        anim.Duration = TimeSpan.FromMilliseconds(2000);
        // A 2-second yellow fade marks the clicked word, and any exception from it or from a
        // WordClicked handler is traced and swallowed.
        brushColor.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        wordPanel.Background = brushColor;


        if (WordClicked != null)
          WordClicked(wordPanel, new WordClickedEventArgs(word));

      }
      catch (Exception err)
      {
        Trace.WriteLine(err.ToString());

      }
    }


  }
}
