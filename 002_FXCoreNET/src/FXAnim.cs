/*
 * Wraps native animation objects. FXAnim sets its target and numeric properties, also from an XML
 * element, and FXAnimCollection keeps the managed list of an effect's or layer's anims. Add also
 * attaches the anim to the native owner, while _Add only records one the owner already holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace FXCoreNET
{
    public class FXAnim
    {
        unsafe IFXAnim* m_pAnim;

        internal unsafe FXAnim(IFXAnim* pAnim)
        {
            m_pAnim = pAnim;
        }

        internal unsafe IFXAnim* _getInternalObject()
        {
            return m_pAnim;
        }

        // The name of the animated property.
        public unsafe string Target
        {
            set { FXCore.SetAnimTarget(m_pAnim, value); }
        }

        public unsafe bool SetPropValue(string name, object value)
        {
            return FXEngine._SetProp(m_pAnim, name, value);
        }

        // <anim type target><properties start end from to/></anim>; anim properties are numbers in en-US text.
        public void Deserialize(XmlElement animElem)
        {
            if (animElem.HasAttribute("target")) Target = animElem.GetAttribute("target");
            // Only a direct child named properties matches; without it, only the target is set.
            XmlElement propertiesElem = (XmlElement)animElem.SelectSingleNode("properties");
            if (propertiesElem != null)
            {
                foreach (XmlAttribute attr in propertiesElem.Attributes)
                    SetPropValue(attr.Name, Double.Parse(attr.Value, new CultureInfo("en-US")));
            }
        }
    }

    public class FXAnimCollection
    {
        List<FXAnim> m_anims = new List<FXAnim>();
        /// <summary>
        /// Untyped, so effect and layer owners share one field and one AddAnim call.
        /// </summary>
        unsafe void* m_pOwner;

        public unsafe FXAnimCollection(IFXEffect* pEffect)
        {
            m_pOwner = pEffect;
        }

        public unsafe FXAnimCollection(IFXLayer* pLayer)
        {
            m_pOwner = pLayer;
        }

        // Adds to the managed list only, for anims the native owner already holds.
        internal void _Add(FXAnim anim)
        {
            m_anims.Add(anim);
        }

        public unsafe void Add(FXAnim anim)
        {
            m_anims.Add(anim);
            FXCore.AddAnim(m_pOwner, anim._getInternalObject());
        }
    }
}
