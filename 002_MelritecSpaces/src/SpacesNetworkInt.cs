/*
 * Networked integer whose Increment and Decrement write Value plus or minus one through its
 * setter.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    [DisallowMultipleComponent]
    public class SpacesNetworkInt : SpacesNetworkVariableBase<int>
    {
        public void Increment()
        {
            Value = Value + 1;
        }

        public void Decrement()
        {
            Value = Value - 1;
        }
    }
}
