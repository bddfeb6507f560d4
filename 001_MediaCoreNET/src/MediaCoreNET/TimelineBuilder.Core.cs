/*
 * Wraps a native timeline builder in unmanaged memory, created with the FormEvents window handle
 * for graph notifications and with an observer. Clips and tracks are added first. RebuildGraph or
 * BuildTranscodeGraph then renders the graph, resets the state to Stopped and caches its total
 * time. Positions cross as ten million native units per second and are converted to and from
 * seconds here. Negative native result codes are raised as exceptions, and finalize releases the
 * builder and drops the observer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MediaCoreNET
{
    public partial class TimelineBuilderNET
    {
        private const int EC_COMPLETE = 1;

        unsafe public TimelineBuilderNET()
        {
            formEvents = new FormEvents();
            // Parent is how the form finds this builder to call ReceiveGraphEvent.
            formEvents.Parent = this;
            m_pTimelineBuilder = (TimelineBuilder*)Marshal.AllocHGlobal(sizeof(TimelineBuilder));
            // The native side posts its graph events to the form's window.
            m_pTimelineBuilder->ctor(formEvents.Handle);
            m_pObserver = m_pTimelineBuilder->CreateObserver(this);
            m_VideoList = new List<TimelineTrack>();
            m_AudioList = new List<TimelineTrack>();
        }

        // Raises every queued graph event; FormEvents calls it on WM_GRAPHNOTIFY.
        unsafe internal void ReceiveGraphEvent()
        {
            int code, param1, param2;
            // Drains events until GetEvent reports a negative result. The null check runs on every
            // pass, so a handler that releases the builder ends the loop.
            while (m_pTimelineBuilder != null && m_pTimelineBuilder->GetEvent(&code, &param1, &param2) >= 0)
            {
                raise_OnGraphEvent(code, param1, param2);
                if (code == EC_COMPLETE)
                {
                    raise_OnGraphCompleted();
                }
            }
        }

        // The observer belongs to the native builder and goes with it.
        unsafe private void finalize()
        {
            if (m_pTimelineBuilder != null)
            {
                m_pTimelineBuilder->dtor();
                Marshal.FreeHGlobal((IntPtr)m_pTimelineBuilder);
                m_pTimelineBuilder = null;
                m_pObserver = null;
            }
        }

        public void AddClip(string fileName, double clipStartTime, double duration, bool enableVideo, bool enableAudio)
        {
            // The probe object is disposed as soon as the overload returns.
            using (ClipInfoNET clipInfo = new ClipInfoNET())
            {
                clipInfo.GetInfo(fileName, false, 0);
                AddClip(clipInfo, clipStartTime, duration, 0, enableVideo, enableAudio);
            }
        }

        // Builds the playback graph over the tracks as they are now; its length is the duration.
        unsafe public void RebuildGraph()
        {
            int hRes = m_pTimelineBuilder->RenderTimeline();
            if (hRes < 0)
            {
                throw new Exception("Failed to rebuild graph " + hRes);
            }
            // The cached duration belongs to this graph, so it is stale after track changes until
            // the next rebuild.
            duration = GetTotalTime();
            graphState = GraphState.Stopped;
        }

        unsafe public void SetProfileFile(string fileName)
        {
            // The string is pinned only inside this block, so native code must not keep the
            // pointer past the call.
            fixed (char* pFile = fileName)
            {
                m_pTimelineBuilder->SetProfileFile(pFile);
            }
        }

        unsafe public void BuildTranscodeGraph(string fileName)
        {
            int hRes;
            fixed (char* pFile = fileName)
            {
                hRes = m_pTimelineBuilder->BuildTranscodeGraph(pFile);
            }
            if (hRes < 0)
            {
                throw new Exception("Failed to build transcode graph " + hRes);
            }
            // The output file is recorded only after the graph built successfully.
            outputFile = fileName;
            duration = GetTotalTime();
            graphState = GraphState.Stopped;
        }

        unsafe public double GetCurrentPosition()
        {
            // Native time counts 10^-7 s, so 25,000,000 becomes 2.5 seconds.
            return m_pTimelineBuilder->GetCurrentPosition() / 10000000.0;
        }

        unsafe public void Seek(double time)
        {
            // Seconds to native units, truncated: 1.23456789 s becomes 12,345,678.
            int hRes = m_pTimelineBuilder->Seek((long)(time * 10000000.0));
            if (hRes < 0)
            {
                throw new Exception("Failed to seek " + hRes);
            }
        }

        unsafe public void SetBackgroundMusic(int track, string fileName, double musicStart, double startTime, double stopTime, bool loop, double volume, bool fade)
        {
            int hRes;
            fixed (char* pFile = fileName)
            {
                // track indexes m_AudioList, so an out-of-range value throws before anything
                // reaches native code.
                hRes = m_pTimelineBuilder->SetBackgroundMusic(m_AudioList[track]._getInternalObj(), pFile, musicStart, startTime, stopTime, loop, volume, fade);
            }
            if (hRes < 0)
            {
                throw new Exception("Failed to set background music " + fileName);
            }
        }
    }
}
