// Stand-in for the native DirectShow Editing Services timeline and its render graphs: keeps tracks, clip spans and transport state on the wall clock; completion is posted to the notify window as WM_GRAPHNOTIFY, and a transcode writes a clip file of the timeline's size and length.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MediaCoreNET;

/// <summary>
/// Unlike DirectShow Editing Services, where IAMTimelineTrack is a COM interface onto a track that
/// holds its sources, this stub's track is a plain linked-list node. It keeps only its kind (audio
/// or video) and the end of its last clip in 100 ns units, so nothing of a clip's file or content
/// survives.
/// </summary>
internal unsafe struct IAMTimelineTrack
{
    public IAMTimelineTrack* next;
    public bool audio;
    public long end;
}

// The native observer of the timeline, holding its TimelineBuilderNET by a weak handle; the stand-in's clips carry no sound to hand it.
internal struct MyTimelineObserver
{
    public IntPtr owner;
}

internal unsafe struct TimelineBuilder
{
    private const int WM_GRAPHNOTIFY = 0x800A, EC_COMPLETE = 1;
    private static readonly Dictionary<IntPtr, System.Threading.Timer> timers = new Dictionary<IntPtr, System.Threading.Timer>();
    // Mono has no PostMessage, so the posted message reaches the form's WndProc through BeginInvoke.
    private static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

    private IntPtr window;
    private IFXEngine* engine;
    private MyTimelineObserver* observer;
    private IAMTimelineTrack* tracks;
    private bool timeline, graph, transcode, clockDisabled, videoRenderer, audioRenderer;
    private int width, height, pendingEvent;
    private double videoRate, audioRate;
    private long position, runStart;
    private GraphState state;
    private char* profile, output;

    public void ctor(IntPtr notifyWindow)
    {
        window = notifyWindow;
        engine = null;
        observer = null;
        tracks = null;
        timeline = graph = transcode = clockDisabled = false;
        videoRenderer = audioRenderer = true;
        width = height = pendingEvent = 0;
        videoRate = audioRate = 0;
        position = runStart = 0;
        state = GraphState.Stopped;
        profile = output = null;
    }

    public void dtor()
    {
        DestroyTimeline();
        Marshal.FreeHGlobal((IntPtr)profile);
        Marshal.FreeHGlobal((IntPtr)output);
        if (observer != null)
        {
            GCHandle.FromIntPtr(observer->owner).Free();
            Marshal.FreeHGlobal((IntPtr)observer);
            observer = null;
        }
    }

    public MyTimelineObserver* CreateObserver(object owner)
    {
        observer = (MyTimelineObserver*)Marshal.AllocHGlobal(sizeof(MyTimelineObserver));
        observer->owner = GCHandle.ToIntPtr(GCHandle.Alloc(owner, GCHandleType.Weak));
        return observer;
    }

    public void SetEffectEngine(IFXEngine* pEngine)
    {
        engine = pEngine;
    }

    public void EnableVideoRenderer(bool enable)
    {
        videoRenderer = enable;
    }

    public void EnableAudioRenderer(bool enable)
    {
        audioRenderer = enable;
    }

    public int GetWidth()
    {
        return width;
    }

    public int GetHeight()
    {
        return height;
    }

    public void SetProfileFile(char* file)
    {
        Native.Keep(ref profile, file);
    }

    public int CreateTimeline(int w, int h, double vidFrameRate, double audFrameRate)
    {
        DestroyTimeline();
        width = w;
        height = h;
        videoRate = vidFrameRate;
        audioRate = audFrameRate;
        timeline = true;
        return Native.S_OK;
    }

    public void DestroyTimeline()
    {
        DestroyGraph();
        RemoveAllTracks();
        timeline = false;
    }

    public IAMTimelineTrack* AddVideoTrack()
    {
        return AddTrack(false);
    }

    public IAMTimelineTrack* AddAudioTrack()
    {
        return AddTrack(true);
    }

    private IAMTimelineTrack* AddTrack(bool audio)
    {
        if (!timeline)
            return null;
        IAMTimelineTrack* track = (IAMTimelineTrack*)Marshal.AllocHGlobal(sizeof(IAMTimelineTrack));
        track->next = null;
        track->audio = audio;
        track->end = 0;
        fixed (IAMTimelineTrack** first = &tracks)
        {
            IAMTimelineTrack** p = first;
            while (*p != null)
                p = &(*p)->next;
            *p = track;
        }
        return track;
    }

    private IAMTimelineTrack* FirstTrack(bool audio)
    {
        for (IAMTimelineTrack* t = tracks; t != null; t = t->next)
            if (t->audio == audio)
                return t;
        return null;
    }

    // Clips go at the end of the timeline on the first video and first audio track; a zero
    // duration takes the rest of the clip, a zero timeline duration plays it at its own speed.
    public int AddClip(ClipInfo* clip, double clipStart, double duration, double timelineDuration, bool video, bool audio)
    {
        if (duration <= 0)
            duration = Math.Max(clip->videoDuration, clip->audioDuration) - clipStart;
        return Append(video, audio, timelineDuration > 0 ? timelineDuration : duration);
    }

    // The clip starts the given overlap before the end of the timeline.
    public int AddClipOverlap(ClipInfo* clip, double clipStart, double overlap)
    {
        long end = GetTotalTime() - (long)(overlap * 10000000);
        for (IAMTimelineTrack* t = tracks; t != null; t = t->next)
            t->end = Math.Min(t->end, end);
        return AddClip(clip, clipStart, 0, 0, clip->hasVideo, clip->hasAudio);
    }

    public int AddColorSource(uint argb, double duration)
    {
        return Append(true, false, duration);
    }

    private int Append(bool video, bool audio, double seconds)
    {
        IAMTimelineTrack* v = FirstTrack(false), a = FirstTrack(true);
        if ((video && v == null) || (audio && a == null))
            return Native.E_FAIL;
        long end = GetTotalTime() + (long)(seconds * 10000000);
        if (video)
            v->end = end;
        if (audio)
            a->end = end;
        return Native.S_OK;
    }

    public int SetBackgroundMusic(IAMTimelineTrack* track, char* file, double musicStart, double start, double stop, bool loop, double volume, bool fade)
    {
        track->end = Math.Max(track->end, (long)(stop * 10000000));
        return Native.S_OK;
    }

    // Timeline length in 100 ns units: the end of the longest track.
    public long GetTotalTime()
    {
        long total = 0;
        for (IAMTimelineTrack* t = tracks; t != null; t = t->next)
            total = Math.Max(total, t->end);
        return total;
    }

    public int RenderTimeline()
    {
        if (!timeline)
            return Native.E_FAIL;
        DestroyGraph();
        graph = true;
        return Native.S_OK;
    }

    public int BuildTranscodeGraph(char* file)
    {
        int hRes = RenderTimeline();
        transcode = hRes >= 0;
        Native.Keep(ref output, file);
        return hRes;
    }

    public void* GetGraph()
    {
        fixed (TimelineBuilder* self = &this)
            return graph ? self : null;
    }

    public void DestroyGraph()
    {
        CancelCompletion();
        graph = transcode = false;
        state = GraphState.Stopped;
        position = 0;
        pendingEvent = 0;
    }

    // Without a clock the graph renders as fast as it can.
    public void DisableClock()
    {
        clockDisabled = true;
    }

    public int RunGraph()
    {
        if (!graph)
            return Native.E_FAIL;
        if (state != GraphState.Running)
        {
            runStart = DateTime.UtcNow.Ticks;
            state = GraphState.Running;
            fixed (TimelineBuilder* self = &this)
            {
                timers[(IntPtr)self] = new System.Threading.Timer(Complete, (IntPtr)self, (GetTotalTime() - GetCurrentPosition()) / 10000, Timeout.Infinite);
                // The timeline's frames go through the effect engine at the timeline's rate.
                if (engine != null)
                    Native.StartStream(self, engine, width, height, videoRate);
            }
        }
        return Native.S_OK;
    }

    public int PauseGraph()
    {
        if (!graph)
            return Native.E_FAIL;
        Hold(GraphState.Paused);
        return Native.S_OK;
    }

    public void PauseGraphAndWait()
    {
        PauseGraph();
    }

    public int StopGraph()
    {
        Hold(GraphState.Stopped);
        return Native.S_OK;
    }

    public int StopWhenReady()
    {
        return StopGraph();
    }

    private void Hold(GraphState newState)
    {
        CancelCompletion();
        position = GetCurrentPosition();
        state = newState;
    }

    public long GetCurrentPosition()
    {
        if (state != GraphState.Running)
            return position;
        return clockDisabled ? GetTotalTime() : Math.Min(GetTotalTime(), position + DateTime.UtcNow.Ticks - runStart);
    }

    public int Seek(long time)
    {
        if (!graph)
            return Native.E_FAIL;
        GraphState old = state;
        Hold(GraphState.Stopped);
        position = Math.Max(0, Math.Min(time, GetTotalTime()));
        return old == GraphState.Running ? RunGraph() : Native.S_OK;
    }

    public int SeekToBegin()
    {
        return Seek(0);
    }

    public void ResetAllTracks()
    {
        for (IAMTimelineTrack* t = tracks; t != null; t = t->next)
            t->end = 0;
    }

    public void RemoveAllTracks()
    {
        while (tracks != null)
        {
            IAMTimelineTrack* next = tracks->next;
            Marshal.FreeHGlobal((IntPtr)tracks);
            tracks = next;
        }
    }

    public int WaitForCompletion()
    {
        if (state != GraphState.Running)
            return Native.E_FAIL;
        while (state == GraphState.Running && GetCurrentPosition() < GetTotalTime())
            Thread.Sleep(10);
        return Native.S_OK;
    }

    // Next queued graph event, or E_ABORT when there is none.
    public int GetEvent(int* code, int* param1, int* param2)
    {
        if (pendingEvent == 0)
            return Native.E_ABORT;
        *code = pendingEvent;
        *param1 = *param2 = 0;
        pendingEvent = 0;
        return Native.S_OK;
    }

    private void CancelCompletion()
    {
        System.Threading.Timer timer;
        fixed (TimelineBuilder* self = &this)
        {
            Native.StopStream(self);
            if (timers.TryGetValue((IntPtr)self, out timer))
            {
                timer.Dispose();
                timers.Remove((IntPtr)self);
            }
        }
    }

    private static void Complete(object self)
    {
        TimelineBuilder* p = (TimelineBuilder*)(IntPtr)self;
        IAMTimelineTrack* sound = p->FirstTrack(true);
        if (p->transcode)
            ClipInfo.Write(new string(p->output), p->width, p->height, p->GetTotalTime() / 10000000.0, sound != null && sound->end > 0);
        p->pendingEvent = EC_COMPLETE;
        Control form = Control.FromHandle(p->window);
        Message m = Message.Create(p->window, WM_GRAPHNOTIFY, IntPtr.Zero, IntPtr.Zero);
        if (form != null)
            form.BeginInvoke((MethodInvoker)delegate { wndProc.Invoke(form, new object[] { m }); });
    }
}
