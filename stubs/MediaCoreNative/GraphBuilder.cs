// Stand-in for the native DirectShow webcam graphs (preview, microphone, capture): keeps the chosen devices and graph state; a capture writes a clip file of the size and length it ran.
using System;
using MediaCoreNET;

internal unsafe struct GraphBuilder
{
    private DevicesManager* devices;
    private IFXEngine* engine;
    private int videoDevice, audioDevice, width, height;
    private bool built, captureBuilt, capturing, videoRenderer;
    private GraphState state;
    private long captureStart;
    private char* profile, output;

    public void ctor(DevicesManager* pDevices)
    {
        devices = pDevices;
        engine = null;
        videoDevice = audioDevice = -1;
        width = height = 0;
        built = captureBuilt = capturing = false;
        videoRenderer = true;
        state = GraphState.Stopped;
        captureStart = 0;
        profile = output = null;
    }

    public void SetEffectEngine(IFXEngine* pEngine)
    {
        engine = pEngine;
    }

    public void SetProfileFile(char* file)
    {
        Native.Keep(ref profile, file);
    }

    public int SetVideoDevice(char* name)
    {
        videoDevice = DevicesManager.Find(devices->videoNames, devices->videoCount, name);
        return videoDevice < 0 ? Native.E_FAIL : Native.S_OK;
    }

    public int SetAudioDevice(char* name)
    {
        audioDevice = DevicesManager.Find(devices->audioNames, devices->audioCount, name);
        return audioDevice < 0 ? Native.E_FAIL : Native.S_OK;
    }

    public int BuildGraph(int w, int h)
    {
        DestroyGraph();
        if (videoDevice < 0)
            return Native.E_FAIL;
        width = w;
        height = h;
        built = true;
        return Native.S_OK;
    }

    public int GetOutputWidth()
    {
        return width;
    }

    public int GetOutputHeight()
    {
        return height;
    }

    public int BuildAudioGraph()
    {
        DestroyGraph();
        if (audioDevice < 0)
            return Native.E_FAIL;
        width = height = 0;
        built = true;
        return Native.S_OK;
    }

    public int RunGraph()
    {
        if (!built)
            return Native.E_FAIL;
        // The camera's frames go through the effect engine, 15 a second.
        if (state != GraphState.Running && engine != null && width > 0)
            fixed (GraphBuilder* self = &this)
                Native.StartStream(self, engine, width, height, 15);
        state = GraphState.Running;
        return Native.S_OK;
    }

    public int PauseGraph(bool wait)
    {
        if (!built)
            return Native.E_FAIL;
        Hold(GraphState.Paused);
        return Native.S_OK;
    }

    public int StopGraph()
    {
        Hold(GraphState.Stopped);
        return Native.S_OK;
    }

    public void DestroyGraph()
    {
        built = captureBuilt = capturing = false;
        Hold(GraphState.Stopped);
    }

    private void Hold(GraphState newState)
    {
        fixed (GraphBuilder* self = &this)
            Native.StopStream(self);
        state = newState;
    }

    public void EnableVideoRenderer(bool enable)
    {
        videoRenderer = enable;
    }

    // No signal reaches the stand-in's microphone, so the level is that of silence.
    public int GetSoundLevel()
    {
        return 0;
    }

    public int ShowPropertyPage(PropPages page, IntPtr owner)
    {
        return built && videoDevice >= 0 ? Native.S_OK : Native.E_FAIL;
    }

    // The capture source is the effect engine's output (the virtual camera), written to file.
    public int BuildCaptureGraphVirtualCam(int w, int h, char* file)
    {
        if (videoDevice < 0)
            return Native.E_FAIL;
        width = w;
        height = h;
        Native.Keep(ref output, file);
        captureBuilt = true;
        capturing = false;
        return Native.S_OK;
    }

    public int RunCaptureGraph()
    {
        if (!captureBuilt)
            return Native.E_FAIL;
        capturing = true;
        captureStart = DateTime.UtcNow.Ticks;
        return Native.S_OK;
    }

    public int StopCaptureGraph()
    {
        if (!capturing)
            return Native.S_FALSE;
        capturing = false;
        ClipInfo.Write(new string(output), width, height, (DateTime.UtcNow.Ticks - captureStart) / 10000000.0, audioDevice >= 0);
        return Native.S_OK;
    }

    // The stand-in's file writer is always present.
    public int SelfDiagnose()
    {
        return Native.S_OK;
    }
}
