// Stand-in helpers for the native DirectShow side: HRESULT codes, kept copies of wide strings, and the streaming thread that hands a running graph's frames through the effect engine.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

internal static unsafe class Native
{
    public const int S_OK = 0, S_FALSE = 1, E_ABORT = unchecked((int)0x80004004), E_FAIL = unchecked((int)0x80004005);
    // Current run of each graph's stream, keyed by the graph's address.
    private static readonly Dictionary<IntPtr, int> streams = new Dictionary<IntPtr, int>();

    // Keeps a copy of the string, of any length, in place of the one kept before.
    public static void Keep(ref char* dst, char* src)
    {
        Marshal.FreeHGlobal((IntPtr)dst);
        dst = (char*)Marshal.StringToHGlobalUni(new string(src));
    }

    // Streams RGB24 frames through the engine until StopStream; the stand-in sources hold no pixels, so they are black.
    public static void StartStream(void* graph, IFXEngine* engine, int width, int height, double fps)
    {
        IntPtr key = (IntPtr)graph, pEngine = (IntPtr)engine;
        int run;
        lock (streams)
            streams[key] = run = (streams.TryGetValue(key, out run) ? run : 0) + 1;
        new Thread(() =>
        {
            int stride = (width * 3 + 3) & ~3;
            byte[] frame = new byte[stride * height];
            while (Streaming(key, run))
            {
                fixed (byte* bits = frame)
                    ((IFXEngine*)pEngine)->ProcessFrame((IntPtr)bits, width, height, stride);
                Thread.Sleep((int)(1000 / fps));
            }
        }) { IsBackground = true }.Start();
    }

    public static void StopStream(void* graph)
    {
        lock (streams)
            if (streams.ContainsKey((IntPtr)graph))
                streams[(IntPtr)graph]++;
    }

    private static bool Streaming(IntPtr key, int run)
    {
        int current;
        lock (streams)
            return streams.TryGetValue(key, out current) && current == run;
    }
}
