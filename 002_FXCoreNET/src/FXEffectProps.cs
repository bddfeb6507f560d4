/*
 * Exposes a native effect's type, typed properties and anim creation through the engine's shared
 * property helpers. IsEnabled crosses as the int 1 or 0.
 */
using System;

namespace FXCoreNET
{
    public partial class FXEffect
    {
        public unsafe String EffectType
        {
            get { return new String(FXCore.GetEffectType(m_pEffect)); }
        }

        public bool IsEnabled
        {
            set { SetPropValue("enabled", value); }
        }

        public unsafe int GetPropType(string name)
        {
            return FXCore.GetPropType(m_pEffect, name);
        }

        public unsafe bool SetPropValue(string name, object value)
        {
            return FXEngine._SetProp(m_pEffect, name, value);
        }

        public unsafe object GetPropValue(string name)
        {
            return FXEngine._GetProp(m_pEffect, name);
        }

        public unsafe FXAnim CreateAnim(string type)
        {
            // Nothing links the new anim to this effect here.
            return new FXAnim(FXCore.CreateAnim(type));
        }
    }
}
