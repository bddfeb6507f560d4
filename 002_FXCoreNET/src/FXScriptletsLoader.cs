/*
 * Thin wrapper that forwards loading, unloading and counting of scriptlets by group to a native
 * loader whose pointer it keeps.
 */
using System.Windows;
using System.Windows.Controls;

namespace FXCoreNET
{
    public class FXScriptletsLoader
    {
        unsafe IFXScriptletsLoader* m_pScriptletsLoader;
        internal unsafe FXScriptletsLoader(IFXScriptletsLoader* pScriptletsLoader)
        {
            m_pScriptletsLoader = pScriptletsLoader;
        }

        internal unsafe IFXScriptletsLoader* _GetInternalObject() { return m_pScriptletsLoader; }

        /// <summary>
        /// Each call dereferences the stored pointer directly, so it must not be null.
        /// </summary>
        public unsafe void Load(string pattern, string group) { m_pScriptletsLoader->Load(pattern, group); }
        public unsafe void Unload(string group) { m_pScriptletsLoader->Unload(group); }
        public unsafe int GetScriptletsCount(string group) { return m_pScriptletsLoader->GetScriptletsCount(group); }
    }
}
