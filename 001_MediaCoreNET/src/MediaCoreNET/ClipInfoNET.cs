/*
 * Wraps a native clip-info structure that lives in unmanaged memory and is owned by this object.
 * The constructor allocates the block and runs the native constructor in place. The read-only
 * properties read the native fields directly on each access. GetInfo probes a file and can render
 * one video frame into a 24-bit bitmap, while SetInfo writes the durations without reading the
 * file. Dispose and the finalizer both run the native destructor, free the block and null the
 * pointer, so the object must not be used after Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace MediaCoreNET
{
    public class ClipInfoNET : IDisposable
    {
        /// <summary>
        /// Owned unmanaged block: allocated in the constructor and freed exactly once by whichever
        /// cleanup path runs first, which then sets it to null.
        /// </summary>
        unsafe private ClipInfo* m_pClipInfo;
        private Bitmap frame;
        private String fileName;
        private DateTime modifiedTime;
        
        unsafe internal ClipInfo* _getInternalObject()
        {
            return m_pClipInfo;
        }
        
        unsafe public ClipInfoNET()
        {
            // AllocHGlobal returns uninitialized memory, so the native ctor must run on it before
            // any field or method is used.
            ClipInfo* pClipInfo = (ClipInfo*)Marshal.AllocHGlobal(sizeof(ClipInfo));
            bool success = false;
            try
            {
                if (pClipInfo != null)
                {
                    pClipInfo->ctor();
                }
                else
                {
                    pClipInfo = null;
                }
                success = true;
            }
            finally
            {
                // success becomes true only after ctor returns, so a throwing ctor frees the block
                // instead of leaking it.
                if (success == false)
                {
                    Marshal.FreeHGlobal((IntPtr)pClipInfo);
                }
            }
            m_pClipInfo = pClipInfo;
        }

        ~ClipInfoNET()
        {
            Dispose(false);
        }
        
        unsafe public bool HasVideo
        {
            get
            {
                return m_pClipInfo->hasVideo;
            }
        }
        
        unsafe public bool IsPicture
        {
            get
            {
                return m_pClipInfo->isPicture;
            }
        }
        
        unsafe public int Width
        {
            get
            {
                return m_pClipInfo->width;
            }
        }
        
        unsafe public int Height
        {
            get
            {
                return m_pClipInfo->height;
            }
        }
        
        unsafe public double VideoDuration
        {
            get
            {
                return m_pClipInfo->videoDuration;
            }
        }
        
        unsafe public bool HasAudio
        {
            get
            {
                return m_pClipInfo->hasAudio;
            }
        }
        
        unsafe public double AudioDuration
        {
            get
            {
                return m_pClipInfo->audioDuration;
            }
        }
        
        unsafe public double Frequency
        {
            get
            {
                return m_pClipInfo->frequency;
            }
        }
        
        unsafe public int Channels
        {
            get
            {
                return m_pClipInfo->channels;
            }
        }
        
        unsafe public int SampleSize
        {
            get
            {
                return m_pClipInfo->sampleSize;
            }
        }
        
        /// <summary>
        /// Frame and FileName are managed-only state; Reset clears Frame, and GetInfo and SetInfo
        /// assign FileName and ModifiedTime.
        /// </summary>
        public Bitmap Frame
        {
            get
            {
                return frame;
            }
            set
            {
                frame = value;
            }
        }
        
        public String FileName
        {
            get
            {
                return fileName;
            }
        }
        
        public DateTime ModifiedTime
        {
            get
            {
                return modifiedTime;
            }
        }
        
        // Reads the file's streams, and its frame at frameTime when asked; a file that cannot be
        // read reports no streams.
        unsafe public void GetInfo(string file, bool loadFrame, double frameTime)
        {
            // Reset runs before the probe so the previous frame is dropped even when this file
            // cannot be read.
            Reset();
            fileName = file;
            // The name and write time are recorded before the probe, so they hold the new file
            // even if probing fails.
            modifiedTime = File.GetLastWriteTimeUtc(file);
            // fixed pins the string, so native code gets a stable pointer to its characters that
            // is valid only inside this block.
            fixed (char* pFile = file)
            {
                // The conditions short-circuit: a frame is decoded only after a successful probe,
                // when loadFrame is set and the probe found video. Width and Height then come from
                // that probe.
                if (m_pClipInfo->GetInfo(pFile) >= 0 && loadFrame && HasVideo)
                {
                    Bitmap bmp = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
                    // Stride is the byte length of a row, padded to a multiple of 4. For example,
                    // a width of 101 gives 303 bytes of pixels in a 304-byte stride, which is why
                    // native code receives it.
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                    int hRes = m_pClipInfo->GetFrame(pFile, frameTime, (byte*)data.Scan0, data.Stride);
                    // The bits are unlocked before the result is checked. On failure Frame stays
                    // null, as Reset left it.
                    bmp.UnlockBits(data);
                    frame = hRes >= 0 ? bmp : null;
                }
            }
        }

        // Takes a just recorded file's length as given, without reading the file.
        unsafe public void SetInfo(string file, double duration)
        {
            // Reset is not called here, so native fields other than the two durations keep their
            // earlier values. Both durations receive the same value.
            fileName = file;
            modifiedTime = File.GetLastWriteTimeUtc(file);
            frame = null;
            m_pClipInfo->videoDuration = duration;
            m_pClipInfo->audioDuration = duration;
        }

        unsafe public void Reset()
        {
            m_pClipInfo->reset();
            frame = null;
        }
        
        unsafe private void dtor()
        {
            // Destructor - non virtual!
            if (m_pClipInfo != null)
            {
                // The native destructor runs before the memory is freed, and nulling the pointer
                // makes a second call do nothing.
                m_pClipInfo->dtor();
                Marshal.FreeHGlobal((IntPtr)m_pClipInfo);
                m_pClipInfo = null;
            }
        }
        
        unsafe private void finalize()
        {
            if (m_pClipInfo != null)
            {
                m_pClipInfo->dtor();
                Marshal.FreeHGlobal((IntPtr)m_pClipInfo);
                m_pClipInfo = null;
            }
        }
        
        /// <summary>
        /// Both branches release the unmanaged block, because the runtime cannot reclaim it.
        /// </summary>
        unsafe protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_pClipInfo != null)
                {
                    m_pClipInfo->dtor();
                    Marshal.FreeHGlobal((IntPtr)m_pClipInfo);
                    m_pClipInfo = null;
                }
            }
            else
            {
                finalize();
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            // The native block is already freed, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }
    }
}
