// Stand-in for the native DirectShow device enumerator: the names come from the settings DORRIRO_VIDEO_DEVICES and DORRIRO_AUDIO_DEVICES (environment, ';' between names; none when unset).
using System;
using System.Runtime.InteropServices;

internal unsafe struct DevicesManager
{
    public char** videoNames, audioNames;
    public int videoCount, audioCount;

    public void ctor()
    {
        videoNames = audioNames = null;
        videoCount = audioCount = 0;
    }

    public void dtor()
    {
        Free(ref videoNames, ref videoCount);
        Free(ref audioNames, ref audioCount);
    }

    public int QueryVideoDevices()
    {
        return Query("DORRIRO_VIDEO_DEVICES", ref videoNames, ref videoCount);
    }

    public int QueryAudioDevices()
    {
        return Query("DORRIRO_AUDIO_DEVICES", ref audioNames, ref audioCount);
    }

    // Index of the device with this name, or -1.
    public static int Find(char** names, int count, char* name)
    {
        string s = new string(name);
        for (int i = 0; i < count; i++)
            if (new string(names[i]) == s)
                return i;
        return -1;
    }

    private static int Query(string setting, ref char** names, ref int count)
    {
        Free(ref names, ref count);
        string[] list = (Environment.GetEnvironmentVariable(setting) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        names = (char**)Marshal.AllocHGlobal(IntPtr.Size * (list.Length + 1));
        for (; count < list.Length; count++)
            names[count] = (char*)Marshal.StringToHGlobalUni(list[count].Trim());
        return Native.S_OK;
    }

    private static void Free(ref char** names, ref int count)
    {
        for (int i = 0; i < count; i++)
            Marshal.FreeHGlobal((IntPtr)names[i]);
        if (names != null)
            Marshal.FreeHGlobal((IntPtr)names);
        names = null;
        count = 0;
    }
}
