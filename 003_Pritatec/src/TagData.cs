/*
 * Holds the tag strings that the button and return checks compare against object and collider
 * tags.
 */
using UnityEngine;

namespace Pritatec
{
    public static class TagData
    {
        public static string indexFingerTag = "IndexFinger";
        public static string handTag = "Hand";
        public static string teleport = "Teleport";
        public static string reset = "Reset";
    }
}
