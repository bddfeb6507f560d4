/*
 * Writes one result record to a file. Redirect opens the file through a shared, lazily created
 * instance, and Output writes the status, the text and a line with the user name and project ID,
 * then closes the file.
 */
using System.IO;
using System.Windows;
using DorriRo_SDK;

namespace Dorriro.Utils
{
  public class OutputPipeline
  {
    private static OutputPipeline inst;
    private StreamWriter writer;
    
    public static OutputPipeline Instance
    {
      get
      {
        if (inst == null)
          inst = new OutputPipeline();

        return inst;
      }
    }

    /// <summary>
    /// Must be called before Output, which writes through this writer.
    /// </summary>
    public void Redirect(string fileName)
    {
      writer = new StreamWriter(fileName);
      writer.AutoFlush = true;
    }

    public void Output(int status, string output)
    {
      //format
      writer.WriteLine(status);
      writer.WriteLine(output);
      writer.WriteLine(string.Format("-auto --username={0} --project={1}", Account.Instance.UserName, (Application.Current as App).AutoProjectID));
      // The writer is closed here, so each further Output needs a new Redirect first.
      writer.Close();
    }
  }
}
