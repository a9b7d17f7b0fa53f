/*
 * Holds one integer that StructureConverter reads from a field as the first index of its array,
 * shifting both generated and parsed indices.
 */
using System;
using System.Linq;

namespace Ixbeza.PLCIInterface
{
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public sealed class BaseIndexAttribute : Attribute
    {
        // This is a positional argument
        public BaseIndexAttribute(int baseIndex)
        {
            this.BaseIndex = baseIndex;            
        }

        public int BaseIndex { get; set; }
    }
}
