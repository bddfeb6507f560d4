/*
 * Lays out text pieces in centered lines of roughly equal width, for subtitle-style display.
 * MeasureOverride wraps children greedily to count rows and total height. ArrangeOverride divides
 * the total child width by that row count to get a target row width. It breaks a line past the
 * target where punctuation rules allow, and always breaks before the panel width would overflow.
 * AddText and AddTextMalay create the children and also hand every created TextBlock to the
 * caller's list. WPF runs Measure before Arrange, which the shared rowsCount depends on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Linq;
using SeldaDex;
using System.Diagnostics;

namespace Dorriro.Views
{
    /// <summary>
    /// Carries a single word, which defaults to an empty string.
    /// </summary>
    public class WordClickedEventArgs : EventArgs
    {
        private string word = "";
        public string Word { get { return word; } }

        public WordClickedEventArgs(string word)
        {
            this.word = word;
        }
    }

    public class MySubTextPanel : Panel
    {
        /// <summary>
        /// Written by MeasureOverride and read by ArrangeOverride as the divisor for the target row
        /// width.
        /// </summary>
        int rowsCount;
        string language = "en-US";
        FontFamily font = new FontFamily("Comic Sans MS");
        /// <summary>
        /// Flipped between black and blue by each Malay piece, and kept between calls.
        /// </summary>
        Brush altColor = Brushes.Black;

        public MySubTextPanel(string lang, FontFamily font)
        {
            language = lang;
            this.font = font;
        }

        /// <summary>
        /// Always reports the full constraint width; height is the sum of wrapped line heights.
        /// Example: at width 100, children 60, 50 and 30 wide give lines [60] and [50, 30], so
        /// rowsCount is 2.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size panelSize = new Size();

            panelSize.Width = constraint.Width;

            Size lineSize = new Size();
            rowsCount = 0;

            foreach (UIElement child in InternalChildren)
            {
                child.Measure(constraint);
                Size desired = child.DesiredSize;

                if (lineSize.Width + desired.Width > constraint.Width) //need to switch to another line
                {
                    panelSize.Height += lineSize.Height;
                    lineSize = desired;
                    rowsCount++;
                }
                else //continue to accumulate a line
                {
                    lineSize.Width += desired.Width;
                    lineSize.Height = Math.Max(lineSize.Height, desired.Height);
                }
            }

            // the last line size, if any need to be added
            panelSize.Height += lineSize.Height;
            // Counts the final line even when there are no children, so rowsCount is at least 1
            // and the division in ArrangeOverride never divides by zero.
            rowsCount++;

            return panelSize;
        }

        /// <summary>
        /// Centers one line horizontally, using panelSize.Height as the line's top. Example: panel
        /// width 300 and line width 200 start the first element at x = 50.
        /// </summary>
        private void ArrangeRow(List<UIElement> elems, Size panelSize)
        {
            double width = 0;

            foreach (UIElement element in elems)
            {
                width += element.DesiredSize.Width;
            }

            //center the elements horisontally
            double x = (panelSize.Width - width) * 0.5;

            for (int i = 0; i < elems.Count; i++)
            {
                elems[i].Arrange(new Rect(x, panelSize.Height, elems[i].DesiredSize.Width, elems[i].DesiredSize.Height));
                x += elems[i].DesiredSize.Width;
            }
        }

        /// <summary>
        /// Only ASCII letters and digits, apostrophe, hyphen and the pipe count. Accented or
        /// non-Latin letters return false.
        /// </summary>
        private bool IsAlphaNumeric(char ch)
        {
            if ('a' <= ch && ch <= 'z' || 'A' <= ch && ch <= 'Z' ||
                '\'' == ch || '-' == ch || '|' == ch ||  '0' <= ch && ch <= '9')
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            UIElementCollection children = InternalChildren;

            Size lineSize = new Size();
            Size instanceSize = new Size();

            instanceSize.Width = arrangeBounds.Width;

            double totalWidth = 0;

            foreach (UIElement element in InternalChildren)
            {
                totalWidth += element.DesiredSize.Width;
            }

            // Example: pieces totalling 450 wide over 3 measured rows give a target of 150. A line
            // then breaks once it passes 150, instead of filling to the full width.
            double widthOfRow = totalWidth / rowsCount; //estimate the width of the row

            List<UIElement> elems = new List<UIElement>();

            string PunctMarks = "?,.:;!";

            for (int i = 0; i < children.Count; i++)
            {
                Size desired = children[i].DesiredSize;

                // Rules below apply only to StackPanels made by AddText, whose Tag holds their
                // text. Malay TextBlocks and Chinese or Tamil text may break anywhere.
                bool canBreak = true;

                // Avoid borking at some punctuation like "?" and next word

                if (!Localize.Instance.IsChinese(language) && 
                    !Localize.Instance.IsTamil(language) && 
                    children[i] is StackPanel)
                {
                    StackPanel cur = (StackPanel)children[i];
                    string text = (string)cur.Tag;
                    if (text != null && text.Length > 0)
                    {
                        // A piece starting with one of these marks stays on the same line as the
                        // piece before it.
                        if (PunctMarks.Contains(text[0]))
                        {
                            canBreak = false;
                        }

                        if (i > 0 && children[i - 1] is StackPanel)
                        {
                            StackPanel prev = (StackPanel)children[i - 1];
                            string prevText = (string)prev.Tag;
                            if (text != null && text.Length > 0)
                            {
                                // Blocks a break after a piece starting with a letter or digit.
                                // For "Hello", " ", "world", no break happens before the space,
                                // but one may happen before "world".
                                if (IsAlphaNumeric(prevText[0]))
                                {
                                    canBreak = false;
                                }
                            }
                        }
                    }
                }

                // Going past the full width forces a break whatever canBreak says, while passing
                // the balanced width breaks only where allowed.
                if ((lineSize.Width > widthOfRow && canBreak != false)  || 
                     desired.Width + lineSize.Width > arrangeBounds.Width) //need to switch to another line
                {
                    // When the first child alone is too wide, elems is still empty here, so
                    // nothing is placed and that child simply starts the first line.
                    ArrangeRow(elems, instanceSize);

                    instanceSize.Height += lineSize.Height;
                    elems.Clear();
                    elems.Add(children[i]);

                    lineSize = desired;
                }
                else //continue to accumulate a line
                {
                    elems.Add(children[i]);
                    lineSize.Width += desired.Width;
                    lineSize.Height = Math.Max(lineSize.Height, desired.Height);
                }
            }

            // Arrange the last line, if any
            ArrangeRow(elems, instanceSize);

            return arrangeBounds;
        }

        /// <summary>
        /// Empty text adds nothing. Each character becomes its own 22-point TextBlock inside one
        /// horizontal StackPanel, so callers can address characters individually. The panel's Tag
        /// keeps the whole text for the line-break rules.
        /// </summary>
        public void AddText(string text, bool isWord, List<TextBlock> textBlocks)
        {
            App app = (App)Application.Current;
            if (text.Length > 0)
            {
                StackPanel panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Tag = text;

                foreach (var ch in text)
                {
                    TextBlock tbk_text = new TextBlock();
                    tbk_text.Text = ch.ToString();
                    tbk_text.FontSize = 22;
                    tbk_text.FontFamily = font;
                    panel.Children.Add(tbk_text);

                    textBlocks.Add(tbk_text);
                }

                this.Children.Add(panel);
            }
        }

        public void AddTextMalay(string text, bool isWord, List<TextBlock> textBlocks)
        {
            // Splits on '|' and drops empty pieces. For "ma|kan", "ma" and "kan" get alternating
            // colours; the alternation continues from earlier calls through altColor. Pieces are
            // added directly, not in StackPanels, so ArrangeOverride's punctuation rules never
            // apply to them.
            string[] items = text.Split('|');
            Trace.WriteLine("Spliting Malay text: " + text + " => " + items.Length);
            foreach (var item in items)
            {
                if (item != "")
                {
                    TextBlock tbk_text = new TextBlock();
                    tbk_text.Text = item;
                    tbk_text.FontSize = 22; // font size
                    tbk_text.Foreground = altColor;
                    if (altColor == Brushes.Black)
                    {
                        altColor = Brushes.Blue;
                    }
                    else
                    {
                        altColor = Brushes.Black;
                    }
                    this.Children.Add(tbk_text);
                    textBlocks.Add(tbk_text);
                }

            }
        }
    
    }

}
