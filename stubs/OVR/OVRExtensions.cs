// Stand-in for the Oculus integration's OVRExtensions (global): the transform helper the files call.
using UnityEngine;

public static class OVRExtensions
{
    /// <summary>The first descendant named so, searched depth first (children before grandchildren of later siblings); null if none.</summary>
    public static Transform FindChildRecursive(this Transform parent, string name)
    {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name) return child;
            Transform found = FindChildRecursive(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
