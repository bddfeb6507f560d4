/*
 * Gives a native layer its type, typed property access through the engine's shared helpers, and
 * new anims. GetPropValue returns a boxed int, double or string.
 */
using System;

namespace FXCoreNET
{
    public partial class FXLayer
    {
        public unsafe String LayerType
        {
            get { return new String(FXCore.GetLayerType(m_pLayer)); }
        }

        public unsafe int GetPropType(string name)
        {
            return FXCore.GetPropType(m_pLayer, name);
        }

        public unsafe bool SetPropValue(string name, object value)
        {
            return FXEngine._SetProp(m_pLayer, name, value);
        }

        public unsafe object GetPropValue(string name)
        {
            return FXEngine._GetProp(m_pLayer, name);
        }

        public unsafe FXAnim CreateAnim(string type)
        {
            // Nothing links the new anim to this layer here.
            return new FXAnim(FXCore.CreateAnim(type));
        }
    }
}
