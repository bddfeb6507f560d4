using System;
using System.Diagnostics;
using System.Xml;

namespace FXCoreNET
{
    /*A layer is an autonomous effect rendering unit. The application must create one or multiple
layers and load all required GPU resources (i.e effects) on it. This lets the developer control the
resource streaming system of the application. The design of the FX Core library is to work at the
layer level without resource streaming and management.*/

    public partial class FXLayer : System.IDisposable
    {
        protected unsafe IFXLayer* m_pLayer;
        protected FXEffectCollection effects;
        protected FXAnimCollection anims;

        /// <summary>
        /// Wraps an existing native layer and mirrors its current effects and anims in native index
        /// order. This way the managed collections start out in step with the engine.
        /// </summary>
        internal unsafe FXLayer(IFXLayer* pLayer)
        {
            m_pLayer = pLayer;

            effects = new FXEffectCollection(pLayer);
            anims = new FXAnimCollection(m_pLayer);

            // The count is re-read on each pass, so the loop follows the native layer as it is
            // while the loop runs.
            for (int i = 0; i < FXCore.GetEffectCount(pLayer); i++)
            {
                FXEffect effect = new FXEffect(FXCore.GetEffect(pLayer, i));
                effects._Add(effect);
            }

            for (int i = 0; i < FXCore.GetAnimCount(pLayer); i++)
            {
                FXAnim anim = new FXAnim(FXCore.GetAnim(pLayer, i));
                anims._Add(anim);
            }
        }

        internal unsafe IFXLayer* _getInternalObject()
        {
            return m_pLayer;
        }

        public FXEffectCollection Effects
        {
            get { return effects; }
        }

        public FXAnimCollection Anims
        {
            get { return anims; }
        }

        /// <summary>
        /// The layer visibility rank gives an interface for higher level applications to manage inter-layer visibility issues.
        /// A layer with a superior rank from another Layer is more likely to be visible. Windows For example the FX X-Form
        /// editor can give unique ranks to stroke editor layers from higher rank for the selected stroke editor layer, a
        /// lower rank for all other stroke editor layers, a rank higher than these for the current add stroke edit layer, a
        /// lower rank than all of them for the output form rendering, higher again for selected xforms that should always be
        /// visible for form editing.
        /// </summary>
        public unsafe int Rank
        {
            // Rank is held by the native layer. Reading it back returns the native value, not a
            // managed copy.
            set { FXCore.SetRank(m_pLayer, value); }
            get { return FXCore.GetRank(m_pLayer); }
        }

        /// <summary>
        /// Returns the BaseRank It is generally 0.f for the canvas and increases with each layer that depends from
        /// a canvas for its rendering.
        /// </summary>
        public unsafe int BaseRank
        {
            get { return FXCore.GetBaseRank(m_pLayer); }
        }

        /// <summary>
        /// Retrieves the ScriptletID
        /// </summary>
        public unsafe String ScriptletID {
            get { return new String(FXCore.GetScriptletID(m_pLayer)); }
            set { FXCore.SetScriptletID(m_pLayer, value); }
        }

        /// <summary>
        /// Returns the layer unique ID.
        /// </summary>
        public unsafe String ID {
            get { return new String(FXCore.GetLayerID(m_pLayer)); }
            set { FXCore.SetLayerID(m_pLayer, value); }
        }
     
        /// <summary>
        /// The start time is stored natively and read back on every get.
        /// </summary>
        public unsafe double StartTime 
        {
            get { return FXCore.GetLayerStartTime(m_pLayer); }
            set { FXCore.SetLayerStartTime(m_pLayer, value); }
        }

        public static FXLayer Deserialize(FXEngine engine, XmlElement layerElem )
        {
		    // create the layer
		    string type = layerElem.GetAttribute("type");
		    // The layer must exist before ids, properties, effects and anims can be applied to it,
		    // which fixes the order of the steps below.
		    FXLayer layer = engine.CreateLayer(type);
			
			// assign any ids and system properties
			if (layerElem.HasAttribute("id")) layer.ID = layerElem.GetAttribute("id");
			if (layerElem.HasAttribute("scriptletID")) layer.ScriptletID = layerElem.GetAttribute("scriptletID");
			
		    // set the layer properties
		    XmlElement propertiesElem = (XmlElement)layerElem.SelectSingleNode("properties");
		    if (propertiesElem!=null) 
		    {
			    foreach (XmlAttribute attr in propertiesElem.Attributes)
			    {
				    // Parsing follows the declared native type. Bool takes integer text, float
				    // takes en-US text with a dot, and string is passed through unchanged.
				    int propType = layer.GetPropType(attr.Name);
				    bool bSuccess = false;
					switch (propType) 
					{
                        case (int)FXProp.PROPERTY_BOOL:
                            bSuccess = layer.SetPropValue(attr.Name, int.Parse(attr.Value));
						    break;
                        case (int)FXProp.PROPERTY_FLOAT:
                            bSuccess = layer.SetPropValue(attr.Name, Double.Parse(attr.Value, new System.Globalization.CultureInfo("en-US")));
						    break;
                        case (int)FXProp.PROPERTY_STRING:
                            bSuccess = layer.SetPropValue(attr.Name, attr.Value);
						    break;
						default:
							throw new Exception("Unknown property type");
					}

				    // A property the layer rejects stops deserialization with its name and value,
				    // leaving the layer partly configured.
				    if (!bSuccess)
                    {
                        throw new Exception("Invalid property: "+ attr.Name + " "+ attr.Value);
                    }
                }
	        }
            
            // add all the effects
            foreach (XmlElement effectElem in layerElem.SelectNodes("effects/effect"))
            {
                string effectType = effectElem.GetAttribute("type");
                FXEffect fxEffect = engine.CreateEffect(effectType);
                // The effect is filled in before it is added, so the native layer receives it
                // already configured.
                fxEffect.Deserialize(effectElem);

                layer.effects.Add(fxEffect);
            }

            foreach (XmlElement animElem in layerElem.SelectNodes("anims/anim"))
            {
                Trace.WriteLine("Creating anim" + animElem.GetAttribute("type")); 
                // Anims are created through the layer itself, unlike effects, which come from the
                // engine.
                FXAnim fxAnim = layer.CreateAnim(animElem.GetAttribute("type"));
                fxAnim.Deserialize(animElem);
                layer.anims.Add(fxAnim);
            }

            return layer;
        }

        public bool HasEffect(string effectType)
        {
            // True exactly when FindEffect finds a match.
            return (FindEffect(effectType) != null);
        }

        /// <summary>
        /// Returns the first effect in collection order whose type matches exactly by ordinal
        /// string equality, or null when none does.
        /// </summary>
        public FXEffect FindEffect(string effectType)
        {
            foreach (FXEffect effect in effects)
            {
                if (effect.EffectType == effectType)
                    return effect;
            }

            return null;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Standard dispose pattern: the virtual overload does the work, and finalization is
        /// suppressed once it has run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
