// Stand-in for the native media prober: reports the streams of a clip file that a stand-in capture or render wrote, and a picture file as a still of its size; other files have none.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

internal unsafe struct ClipInfo
{
    private const string Header = "MediaCoreNative clip";

    public bool hasVideo, isPicture, hasAudio;
    public int width, height, channels, sampleSize;
    public double videoDuration, audioDuration, frequency;

    public void ctor()
    {
        reset();
    }

    public void dtor()
    {
    }

    public void reset()
    {
        hasVideo = isPicture = hasAudio = false;
        width = height = channels = sampleSize = 0;
        videoDuration = audioDuration = frequency = 0;
    }

    // The clip file a capture or render writes: its frame size, length and sound format.
    public static void Write(string file, int width, int height, double duration, bool audio)
    {
        File.WriteAllText(file, string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}\n", Header, width, height, duration, audio ? "44100 2 16" : "0 0 0"));
    }

    public int GetInfo(char* file)
    {
        reset();
        string path = new string(file);
        if (!File.Exists(path))
            return Native.E_FAIL;
        if (Array.IndexOf(new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" }, Path.GetExtension(path).ToLowerInvariant()) >= 0)
        {
            using (Image picture = Image.FromFile(path))
            {
                width = picture.Width;
                height = picture.Height;
            }
            hasVideo = isPicture = true;
            return Native.S_OK;
        }
        byte[] head = new byte[128];
        int n;
        using (FileStream fs = File.OpenRead(path))
            n = fs.Read(head, 0, head.Length);
        string[] v = Encoding.ASCII.GetString(head, 0, n).Split('\n')[0].Split(' ');
        if (v.Length != 8 || v[0] + " " + v[1] != Header)
            return Native.S_FALSE;
        hasVideo = true;
        width = int.Parse(v[2], CultureInfo.InvariantCulture);
        height = int.Parse(v[3], CultureInfo.InvariantCulture);
        videoDuration = double.Parse(v[4], CultureInfo.InvariantCulture);
        frequency = double.Parse(v[5], CultureInfo.InvariantCulture);
        channels = int.Parse(v[6], CultureInfo.InvariantCulture);
        sampleSize = int.Parse(v[7], CultureInfo.InvariantCulture);
        hasAudio = channels > 0;
        audioDuration = hasAudio ? videoDuration : 0;
        return Native.S_OK;
    }

    // Fills a 24-bit frame at the given time: a picture's own, else black, as the stand-in's clips hold no pixels.
    public int GetFrame(char* file, double time, byte* bits, int stride)
    {
        if (!hasVideo || time < 0 || (!isPicture && time > videoDuration))
            return Native.E_FAIL;
        if (!isPicture)
        {
            for (int i = 0; i < stride * height; i++)
                bits[i] = 0;
            return Native.S_OK;
        }
        using (Bitmap picture = new Bitmap(new string(file)))
        {
            BitmapData data = picture.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
                Buffer.MemoryCopy((byte*)data.Scan0 + y * data.Stride, bits + y * stride, stride, width * 3);
            picture.UnlockBits(data);
        }
        return Native.S_OK;
    }
}
