using UnityEngine;

namespace Melritec.Spaces
{
    [DisallowMultipleComponent]
    public class SpacesNetworkInt : SpacesNetworkVariableBase<int>
    {
        public void Increment()
        {
            int temp = Value;
            // Assigning through Value lets the base class treat it as a change, e.g. 4 becomes 5.
            Value = ++temp;
        }

        public void Decrement()
        {
            int temp = Value;
            Value = --temp;
        }
    }
}
