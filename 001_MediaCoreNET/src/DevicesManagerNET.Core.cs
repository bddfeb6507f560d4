/*
 * Wraps a native device manager held in unmanaged memory. The constructor allocates and
 * initializes it, and the getters copy its video and audio name arrays into new managed lists.
 * Dispose tears it down once, with the finalizer as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public partial class DevicesManagerNET
{
    unsafe public DevicesManagerNET()
    {
        // Raw allocation runs no constructor, so ctor must follow before any other use.
        m_pDevicesManager = (DevicesManager*)Marshal.AllocHGlobal(sizeof(DevicesManager));
        m_pDevicesManager->ctor();
    }

    ~DevicesManagerNET()
    {
        Dispose(false);
    }

    // Names found by the last query; empty before it.
    unsafe public List<string> GetVideoDevicesName()
    {
        return ToList(m_pDevicesManager->videoNames, m_pDevicesManager->videoCount);
    }

    unsafe public List<string> GetAudioDevicesName()
    {
        return ToList(m_pDevicesManager->audioNames, m_pDevicesManager->audioCount);
    }

    unsafe private static List<string> ToList(char** names, int count)
    {
        List<string> list = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // Each entry is read as a null-terminated UTF-16 string, and count must not exceed the
            // array's length.
            list.Add(new string(names[i]));
        }
        return list;
    }

    unsafe protected virtual void Dispose(bool disposing)
    {
        if (m_pDevicesManager != null)
        {
            m_pDevicesManager->dtor();
            Marshal.FreeHGlobal((IntPtr)m_pDevicesManager);
            m_pDevicesManager = null;
        }
    }
}
