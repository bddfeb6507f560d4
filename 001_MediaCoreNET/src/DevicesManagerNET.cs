/*
 * Wraps a native devices manager held by raw pointer and turns each negative result from its video
 * or audio device query into an exception. _GetInternalObject passes that same pointer to other
 * wrappers that need the manager.
 */
using System;

public partial class DevicesManagerNET : IDisposable
{
    unsafe private DevicesManager* m_pDevicesManager;

    unsafe internal DevicesManager* _GetInternalObject()
    {
        return m_pDevicesManager;
    }

    unsafe public void QueryVideoDevices()
    {
        // Negative values mean failure; zero and positive values count as success.
        int hRes = m_pDevicesManager->QueryVideoDevices();
        if (hRes < 0)
        {
            throw new Exception("Failed " + hRes);
        }
    }

    unsafe public void QueryAudioDevices()
    {
        int hRes = m_pDevicesManager->QueryAudioDevices();
        if (hRes < 0)
        {
            throw new Exception("Failed " + hRes);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}
