// Stand-in for uWindowCapture (window and desktop capture): the desktops to capture, the images and textures that show one, and the native library's release.
using System.Collections.Generic;
using UnityEngine;

namespace uWindowCapture
{
    /// <summary>The capture manager: how many desktops there are (the stand-in's list, StandIn.Desktops).</summary>
    public class UwcManager : MonoBehaviour
    {
        public static int desktopCount => StandIn.Desktops.Names.Count;
    }

    /// <summary>An image that shows one desktop.</summary>
    public class UwcImage : MonoBehaviour
    {
        public int desktopIndex;
    }

    /// <summary>A texture holder that a captured window or desktop is drawn into; nothing is drawn here.</summary>
    public class UwcWindowTexture : MonoBehaviour
    {
    }

    /// <summary>The native capture library.</summary>
    public static class Lib
    {
#pragma warning disable CS0465
        /// <summary>Releases the capture library; the stand-in holds nothing to release.</summary>
        public static void Finalize()
        {
        }
#pragma warning restore CS0465
    }
}

namespace uWindowCapture.StandIn
{
    /// <summary>The desktops of this machine, as the capture library lists them.</summary>
    public static class Desktops
    {
        public static readonly List<string> Names = new List<string> { "Desktop 1" };
    }
}
