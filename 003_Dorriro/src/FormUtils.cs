/*
 * Gives a WPF control a translated caption and the application's default font, taking the language
 * and font name from the running App.
 */
#region Header

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#endregion

namespace Dorriro
{
    public class FormUtils
    {
        /// <summary>
        /// Translates content through SeldaDex.Localize.Instance into app.Language and writes it to
        /// the property each control type displays: Content, Text or Header. Controls of any other
        /// type are left unchanged. Application.Current must be the App class, or the cast throws.
        /// </summary>
        public static void LocalizeElement (UIElement elem, string content)
        {
            var app = (App)Application.Current;
            if (elem is Label)
            {
                ((Label)elem).Content = SeldaDex.Localize.Instance.Translate(content, app.Language);
                ((Label)elem).FontFamily = new FontFamily (app.DefaultFontName);
            }
            else if (elem is TextBlock)
            {
                ((TextBlock)elem).Text = SeldaDex.Localize.Instance.Translate(content, app.Language);
                ((TextBlock)elem).FontFamily = new FontFamily(app.DefaultFontName);
            }
            else if (elem is Button)
            {
                ((Button)elem).Content = SeldaDex.Localize.Instance.Translate(content, app.Language);
                ((Button)elem).FontFamily = new FontFamily(app.DefaultFontName);
            }
            else if (elem is MenuItem)
            {
                ((MenuItem)elem).Header = SeldaDex.Localize.Instance.Translate(content, app.Language);
                ((MenuItem)elem).FontFamily = new FontFamily(app.DefaultFontName);
            }
            else if (elem is CheckBox)
            {
                ((CheckBox)elem).Content = SeldaDex.Localize.Instance.Translate(content, app.Language);
                ((CheckBox)elem).FontFamily = new FontFamily(app.DefaultFontName);
            }
        }
    }
}
