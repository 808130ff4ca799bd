/*
 * A string network variable, one per GameObject, whose behaviour all comes from its base class.
 */
using UnityEngine;

namespace Melritec.Spaces {
    [DisallowMultipleComponent]
    public class SpacesNetworkString : SpacesNetworkVariableBase<string> {
    }
}
