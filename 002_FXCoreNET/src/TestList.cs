/*
 * Implements IEnumerable<int> with both enumerator methods returning null.
 */
using System.Collections.Generic;

namespace FXCoreNET
{
    public class TestList : IEnumerable<int>
    {

        public virtual IEnumerator<int> GetEnumerator()
        {
            return null;
        }

        public virtual System.Collections.IEnumerator GetEnumerator2()
        {
            return null;
        }


        /// <summary>
        /// The explicit non-generic member routes through the overridable GetEnumerator2.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

    }
}
