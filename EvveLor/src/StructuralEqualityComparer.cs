using System;
using System.Collections;
using System.Collections.Generic;

namespace EvveLor
{
    [Serializable]
    internal class StructuralEqualityComparer : IEqualityComparer, IEqualityComparer<object>
    {
        public bool Equals(object x, object y)
        {
            IStructuralEquatable structuralEquatable = x as IStructuralEquatable;
            // Structural types such as arrays and tuples compare element by element using this
            // comparer; all other values fall back to object.Equals.
            return structuralEquatable == null ? object.Equals(x, y) : structuralEquatable.Equals(y, this);
        }

        public int GetHashCode(object obj)
        {
            IStructuralEquatable structuralEquatable = obj as IStructuralEquatable;
            // The hash follows the same split as Equals, so structurally equal values hash alike.
            return structuralEquatable == null ? EqualityComparer<object>.Default.GetHashCode(obj) : structuralEquatable.GetHashCode(this);
        }
    }
}
