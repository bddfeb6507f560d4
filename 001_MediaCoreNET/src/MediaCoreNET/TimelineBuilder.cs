/*
 * Declares the event delegates, a TimelineTrack handle and TimelineBuilderNET, which wraps a
 * native timeline builder. A caller creates a timeline, adds tracks and clips, and then runs,
 * pauses or stops the graph. A successful transition updates graphState. Audio buffers reach
 * AudioReceived, which widens 16-bit samples to ints and raises the audio and position events.
 * Graph notification messages arrive through the hidden FormEvents window. Native times are in
 * 100-nanosecond units and are divided by 10,000,000 to give seconds. The two track lists mirror
 * the tracks added through this class and are replaced by CreateTimeline and RemoveAllTracks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using FXCoreNET;

namespace MediaCoreNET
{
    public delegate void GraphEventHandler(int eventCode, int param1, int param2);

    public delegate void GraphCompletedEventHandler();

    /// <summary>
    /// Samples are signed 16-bit values widened to int, so each lies in -32768..32767.
    /// </summary>
    public delegate void AudioReceivedHandler(double frameTime, int[] samples);

    /// <summary>
    /// percentage is a fraction of the total time, such as 0.25, not a value scaled to 100.
    /// </summary>
    public delegate void PositionChangedHandler(double frameTime, double percentage);

    /// <summary>
    /// An opaque handle with no public members; internal code gets the native track pointer back
    /// through _getInternalObj.
    /// </summary>
    public class TimelineTrack
    {
        unsafe private IAMTimelineTrack* mTrack;
        unsafe private TimelineBuilder* mTimelineBuilder;

        unsafe internal TimelineTrack(IAMTimelineTrack* pTrack, TimelineBuilder* pTimelineBuilder)
        {
            mTrack = pTrack;
            mTimelineBuilder = pTimelineBuilder;
        }

        unsafe internal IAMTimelineTrack* _getInternalObj()
        {
            return mTrack;
        }
    }

    public partial class TimelineBuilderNET : IDisposable
    {
        unsafe private TimelineBuilder* m_pTimelineBuilder;
        private FXEngine mEngine;
        private double duration;
        // processing the graph events on separate form
        protected FormEvents formEvents;
        protected GraphState graphState;

        unsafe internal MyTimelineObserver* m_pObserver;

        private List<TimelineTrack> m_VideoList;
        private List<TimelineTrack> m_AudioList;
        /// <summary>
        /// The same value is also exposed through the read-only OutputFile property.
        /// </summary>
        public string outputFile;

        // make managed copy
        unsafe internal List<string> IFXStringListToList(IFXStringList** pList)
        {
            // pList points to a list pointer; a null list yields null, not an empty list.
            if (*pList == null) return null;
            List<string> list = new List<string>();
            int i;
            for (i = 0; i < (*pList)->GetItemCount(); i++)
            {
                // Each null-terminated item is copied into a managed string before Release drops
                // the native reference, so the returned list stays valid afterwards.
                list.Add(new string((*pList)->GetItemAt(i)));
            }
            (*pList)->Release();
            return list;
        }
        
        unsafe internal void AudioReceived(double frameTime, byte* pBits, int len)
        {
            // Samples are 2 bytes each, so an odd-length buffer is skipped entirely and no event
            // is raised.
            if ((len % 2) != 0)
            {
                return;
            }
            // For example, len 8 gives 4 samples.
            int sampleCount = len / 2;
            int[] samples = new int[sampleCount];
            int i;
            for (i = 0; i < sampleCount; i++)
            {
                // The short is read in the machine's byte order and sign-extended when stored as
                // int.
                samples[i] = *((short*)(pBits + i * 2));
            }
            if (OnAudioReceived != null)
            {
                OnAudioReceived(frameTime, samples);
            }
            // Total time is converted from 100-nanosecond units to seconds. For example, a total
            // of 200,000,000 is 20 s, and frameTime 5 gives 0.25. A total of zero gives Infinity,
            // or NaN when frameTime is also 0.
            double percentage = frameTime / (m_pTimelineBuilder->GetTotalTime() / 10000000.0);
            if (OnPositionChanged != null)
            {
                OnPositionChanged(frameTime, percentage);
            }
        }

        // graph events
        public event GraphEventHandler OnGraphEvent;

        protected void raise_OnGraphEvent(int eventCode, int param1, int param2)
        {
            // The local copy makes the null check and the call use the same handler list even if
            // subscribers change in between.
            GraphEventHandler eventHandler = OnGraphEvent;
            if (eventHandler != null)
            {
                eventHandler(eventCode, param1, param2);
            }
        }

        public event GraphCompletedEventHandler OnGraphCompleted;

        protected void raise_OnGraphCompleted()
        {
            GraphCompletedEventHandler eventHandler = OnGraphCompleted;
            if (eventHandler != null)
            {
                eventHandler();
            }
        }

        public event AudioReceivedHandler OnAudioReceived;

        protected void raise_OnAudioReceived(double frameTime, int[] samples)
        {
            AudioReceivedHandler eventHandler = OnAudioReceived;
            if (eventHandler != null)
            {
                eventHandler(frameTime, samples);
            }
        }

        public event PositionChangedHandler OnPositionChanged;

        protected void raise_OnPositionChanged(double frameTime, double percentage)
        {
            PositionChangedHandler eventHandler = OnPositionChanged;
            if (eventHandler != null)
            {
                eventHandler(frameTime, percentage);
            }
        }

        unsafe public FXEngine EffectEngine
        {
            set
            {
                mEngine = value;
                // Assigning null clears the managed reference only; the native builder is not
                // called.
                if (value != null)
                {
                    m_pTimelineBuilder->SetEffectEngine(value._getInternalObject());
                }
            }
            get
            {
                return mEngine;
            }
        }
        
        unsafe public bool VideoRendererEnabled
        {
            set
            {
                // Write-only: the value goes straight to native code and is not stored here.
                m_pTimelineBuilder->EnableVideoRenderer(value);
            }
        }
        
        unsafe public bool AudioRendererEnabled
        {
            set
            {
                m_pTimelineBuilder->EnableAudioRenderer(value);
            }
        }
        
        public bool IsRunning
        {
            get
            {
                return graphState == GraphState.Running;
            }
        }
        
        public bool IsStopped
        {
            get
            {
                return graphState == GraphState.Stopped;
            }
        }

        public bool IsPaused
        {
            get
            {
                return graphState == GraphState.Paused;
            }
        }

        unsafe public int Width
        {
            get
            {
                // Width and Height are asked of the native builder on every read.
                return m_pTimelineBuilder->GetWidth();
            }
        }
        
        unsafe public int Height
        {
            get
            {
                return m_pTimelineBuilder->GetHeight();
            }
        }

        public List<TimelineTrack> VideoTracks
        {
            get
            {
                return m_VideoList;
            }
            // AddVideoTrack appends to whatever list is current, so setting null makes the next
            // add throw.
            set
            {
                m_VideoList = value;
            }
        }

        public List<TimelineTrack> AudioTracks
        {
            get
            {
                return m_AudioList;
            }
            set
            {
                m_AudioList = value;
            }
        }

        public string OutputFile
        {
            get
            {
                return outputFile;
            }
        }

        ~TimelineBuilderNET()
        {
            Dispose(false);
        }
        
        private void dtor()
        {
            Trace.WriteLine("TimelineBuilderNET::~TimelineBuilderNET\n");
            // The form is closed before the native side is released.
            formEvents.Close();
            this.finalize();
        }
        
        unsafe public void CreateTimeline(int width, int height, double vidFrameRate, double audFrameRate)
        {
            int hRes = m_pTimelineBuilder->CreateTimeline(width, height, vidFrameRate, audFrameRate);
            // The lists are replaced before the result is checked, so earlier track handles are
            // dropped even when creation fails.
            m_VideoList = new List<TimelineTrack>();
            m_AudioList = new List<TimelineTrack>();
            if (hRes < 0)
            {
                throw new Exception("Failed to create timeline " + hRes);
            }
        }
        
        unsafe public void DestroyTimeline()
        {
            m_pTimelineBuilder->DestroyTimeline();
        }
        
        unsafe public TimelineTrack AddVideoTrack()
        {
            IAMTimelineTrack* pTrack = m_pTimelineBuilder->AddVideoTrack();
            // On a null native track the list stays unchanged and an exception is thrown.
            if (pTrack == null)
            {
                throw new Exception("cannot add video track!?");
            }
            // Every track handle shares this builder's native pointer.
            TimelineTrack res = new TimelineTrack(pTrack, m_pTimelineBuilder);
            m_VideoList.Add(res);
            return res;
        }

        unsafe public TimelineTrack AddAudioTrack()
        {
            IAMTimelineTrack* pTrack = m_pTimelineBuilder->AddAudioTrack();
            if (pTrack == null)
            {
                throw new Exception("cannot add audio track!?");
            }
            TimelineTrack res = new TimelineTrack(pTrack, m_pTimelineBuilder);
            m_AudioList.Add(res);
            return res;
        }

        unsafe public void AddClip(ClipInfoNET clipInfo, double clipStartTime, double duration, double timelineDuration, bool enableVideo, bool enableAudio)
        {
            int hRes = m_pTimelineBuilder->AddClip(clipInfo._getInternalObject(), clipStartTime, duration, timelineDuration, enableVideo, enableAudio);
            if (hRes < 0)
            {
                throw new Exception("Failed to addclip " + clipInfo.FileName);
            }
        }

        public void AddClip(string fileName)
        {
            // Passes 0 and 0 for the two times and enables both video and audio.
            AddClip(fileName, 0, 0, true, true);
        }

        unsafe public void AddClipOverlap(ClipInfoNET clipInfo)
        {
            // Both times are passed as 0.
            int hRes = m_pTimelineBuilder->AddClipOverlap(clipInfo._getInternalObject(), 0, 0);
            if (hRes < 0)
            {
                throw new Exception("Failed to addclip overlap " + clipInfo.FileName);
            }
        }

        unsafe public void AddColorSource(int color, double duration)
        {
            // The cast keeps the bits, so -1 becomes 0xFFFFFFFF.
            int hRes = m_pTimelineBuilder->AddColorSource((uint) color, duration);
            if (hRes < 0)
            {
                throw new Exception("Failed to add color source: " + hRes);
            }
        }

        unsafe public void RunGraph()
        {
            int hRes = m_pTimelineBuilder->RunGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to run graph " + hRes);
            }
            // Set only after success, so a failed call leaves the previous state.
            graphState = GraphState.Running;
        }
        
        unsafe public void StopGraph()
        {
            int hRes = m_pTimelineBuilder->StopGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to stop graph " + hRes);
            }
            graphState = GraphState.Stopped;
        }
        
        unsafe public void PauseGraph()
        {
            int hRes = m_pTimelineBuilder->PauseGraph();
            if (hRes < 0)
            {
                throw new Exception("Failed to pause graph " + hRes);
            }
            graphState = GraphState.Paused;
        }
        
        unsafe public void DestroyGraph()
        {
            m_pTimelineBuilder->DestroyGraph();
        }
        
        unsafe public void DisableClock()
        {
            m_pTimelineBuilder->DisableClock();
        }
        
        /// <summary>
        /// Timeline length in seconds when the graph was last built; GetTotalTime gives the length
        /// now.
        /// </summary>
        public double GetDuration()
        {
            return duration;
        }

        unsafe public double GetTotalTime()
        {
            // For example, 150,000,000 units is 15.0 s.
            return m_pTimelineBuilder->GetTotalTime() / 10000000.0;
        }
        
        unsafe public void StopWhenReady()
        {
            int hRes = m_pTimelineBuilder->StopWhenReady();
            if (hRes < 0)
            {
                throw new Exception("Failed to stop when ready " + hRes);
            }
        }
        
        unsafe public void PauseGraphAndWait()
        {
            // The native result is not checked, so the state becomes Paused whatever the call
            // returns.
            m_pTimelineBuilder->PauseGraphAndWait();
            graphState = GraphState.Paused;
        }
        
        unsafe public void SeekToBegin()
        {
            int hRes = m_pTimelineBuilder->SeekToBegin();
            if (hRes < 0)
            {
                throw new Exception("Failed to seek to begin" + hRes);
            }
        }

        unsafe public void ResetAllTracks()
        {
            // The managed track lists are kept, unlike RemoveAllTracks, which also replaces them
            // with empty lists.
            m_pTimelineBuilder->ResetAllTracks();
        }
        
        unsafe public void RemoveAllTracks()
        {
            m_pTimelineBuilder->RemoveAllTracks();
            m_VideoList = new List<TimelineTrack>();
            m_AudioList = new List<TimelineTrack>();
        }
        
        unsafe public void EnableVideoRenderer(bool bEnable)
        {
            m_pTimelineBuilder->EnableVideoRenderer(bEnable);
        }
        
        unsafe public void WaitForCompletion()
        {
            int hRes = m_pTimelineBuilder->WaitForCompletion();
            if (hRes < 0)
            {
                throw new Exception("Failed to wait for graph completion " + hRes);
            }
        }
        
        unsafe public bool HasGraph()
        {
            // True while the native builder holds a graph object.
            return m_pTimelineBuilder->GetGraph() != null;
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path touches the form. During finalization the form is another
            // managed object that may already be finalized, so only native cleanup runs.
            if (disposing)
            {
                dtor();
            }
            else
            {
                this.finalize();
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer must not run it again.
            GC.SuppressFinalize(this);
        }
    }
}
