/*
 * Keeps a managed list of FXEffect wrappers in step with the effects of one native layer. Add and
 * Insert update the list and then pass the wrapped native pointer to FXCore. Remove lets FXCore
 * decide first.
 */
using System.Collections.Generic;

namespace FXCoreNET
{
	public class FXEffectCollection : IEnumerable<FXEffect>	
	{
		List<FXEffect> m_effects;
		unsafe IFXLayer* m_pLayer;

		public int Count
        {
            get { return m_effects.Count; }
        }
		
		public FXEffect this[int index] 
		{
			get { return m_effects[index]; }
			// Replaces only the managed entry; no FXCore call is made for the native layer.
			set { m_effects[index] = value; }
		}
		
		/// <summary>
		/// Updates only the managed list, with no FXCore call. It is for wrapping effects the
		/// native layer already holds, so they are not added to it a second time.
		/// </summary>
		internal void _Add(FXEffect effect)
		{
			m_effects.Add(effect);
		}
		
		public unsafe  FXEffectCollection(IFXLayer * pLayer)
		{
            m_pLayer = pLayer;
            m_effects = new List<FXEffect>();
        }

        public virtual System.Collections.Generic.IEnumerator<FXEffect> GetEnumerator()
        {
            return m_effects.GetEnumerator();
        }
	
		public virtual System.Collections.IEnumerator GetEnumerator2()
		{
			return m_effects.GetEnumerator();
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator2();
		}
		
		public unsafe void Insert(int index, FXEffect effect)
		{
			m_effects.Insert(index, effect);
			FXCore.InsertEffect(m_pLayer, index, effect._getInternalObject());
		}
		
		public unsafe void Add(FXEffect effect)
		{
			m_effects.Add(effect);
			FXCore.AddEffect(m_pLayer, effect._getInternalObject());	
		}
		
		public unsafe bool Remove(FXEffect effect)
		{
			// Native removal goes first, so a failed removal leaves the managed list unchanged and
			// returns false.
			bool bResult = FXCore.RemoveEffect(m_pLayer, effect._getInternalObject());
			if (bResult)
			{
				m_effects.Remove(effect);
			}
			
			return bResult;
		}
    }
}
