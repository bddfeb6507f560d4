using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace FXCoreNET
{
	public partial class FXEffect : IDisposable
	{
		protected unsafe IFXEffect* m_pEffect;
		protected FXAnimCollection mAnims;

		public unsafe FXEffect(IFXEffect* pEffect)
		{
			m_pEffect = pEffect;
			mAnims = new FXAnimCollection(pEffect);
		}
		/// <summary>
		/// Leaves the native pointer null, so a derived class must supply it before any native
		/// call.
		/// </summary>
		protected unsafe FXEffect()
		{
			m_pEffect = null;
		}

        public unsafe String ID {
		      get {return new String(FXCore.GetEffectID(m_pEffect));}
		}
		
		/// <summary>
		/// Obtain the animation Collection assosiated with this effect, this collection
		/// will let you the animatoions that are assosiated with this Effect
		/// </summary>
		public FXAnimCollection Anims
		{
			get {return mAnims;}
		}

		public unsafe IFXEffect* _getInternalObject()
		{
			return m_pEffect;
		}

		//
		// Initialize the effect from an xml node
		//
		public virtual void Deserialize(System.Xml.XmlElement effectElem)
		{
			// set the effect properties - currently we enforce that the properties
			// are the expected type
			XmlElement propertiesElem = (XmlElement)effectElem.SelectSingleNode("properties");
			if (propertiesElem!=null)
			{
				foreach (XmlAttribute attr in propertiesElem.Attributes)
				{
					// The declared native type of each property decides how its attribute text is
					// parsed.
					int type = GetPropType(attr.Name);
					switch (type)
					{
						case (int)FXProp.PROPERTY_BOOL:
							// Boolean properties are written as integer text, such as "0" or "1",
							// not "true" or "false".
							SetPropValue(attr.Name, int.Parse(attr.Value));
							break;
						case (int)FXProp.PROPERTY_FLOAT:
							// Parsing with en-US means "0.5" is read as one half whatever the
							// machine culture is.
							SetPropValue(attr.Name, Double.Parse(attr.Value, new CultureInfo("en-US")));
							break;
						case (int)FXProp.PROPERTY_STRING:
							SetPropValue(attr.Name, attr.Value);
							break;
						default:
							// A property whose type is not one of the three known kinds aborts the
							// whole deserialization.
							throw new Exception("Unknown property type");
					}
				}
			}

			// create any animations for this effect
			foreach (XmlElement animElem in effectElem.SelectNodes("anims/anim"))
			{
				// Each anim is created from its type attribute, filled from its own element, then
				// added in document order.
				FXAnim anim = CreateAnim(animElem.GetAttribute("type"));
				anim.Deserialize(animElem);
				mAnims.Add(anim);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
