/*
 * Gives room content a fixed set of public delegate fields for reading the axes and escape,
 * fetching the two rigs and the player name, and switching hotkeys, movement, forced modes, view
 * and voice. Each field is a plain delegate. A field the app has not filled is null, and calling
 * it directly throws, so call through ?.Invoke or check it first.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.SDK
{
    /// <summary>
    /// Placed in room content to read the player's input and to switch hotkeys, movement, view and
    /// voice of the app. The app fills the delegates on every room load; the content only calls
    /// them.
    /// </summary>
    public class SpacesInputReceiver : MonoBehaviour
    {
        /// <summary>
        /// What DisablePlayerMovementDelegate and EnablePlayerMovementDelegate switch besides
        /// walking and teleporting.
        /// </summary>
        [Flags]
        public enum MovementOptions
        {
            None = 0,
            Rotation = 1,
            BackStep = 2,
            /// <summary>
            /// Full is 1 | 2 = 3, so a receiver can test one part with (options &amp;
            /// MovementOptions.Rotation) != 0. That test holds for Rotation and Full but not for
            /// BackStep or None.
            /// </summary>
            Full = Rotation | BackStep
        }

        public Func<float> Input_X;
        public Func<float> Input_Y;
        public Func<bool> Input_Escape;

        public Func<GameObject> XR_Rig;
        public Func<GameObject> Desktop_Rig;

        public Func<string> GetPlayerNameDelegate;

        /// <summary>
        /// Both take MovementOptions, so one call can switch rotation and back-stepping together by
        /// passing Full.
        /// </summary>
        public Action<MovementOptions> DisablePlayerMovementDelegate;
        public Action<MovementOptions> EnablePlayerMovementDelegate;

        public Action DisableHotkeysDelegate;
        public Action EnableHotkeysDelegate;
        public Action DisableMenuHotkeyDelegate;
        public Action EnableMenuHotkeyDelegate;
        public Action DisablePlayerViewChangeHotkeyDelegate;
        public Action EnablePlayerViewChangeHotkeyDelegate;
        public Action DisableDeleteHotkeyDelegate;
        public Action EnableDeleteHotkeyDelegate;
        public Action DisableUpHotkeyDelegate;
        public Action EnableUpHotkeyDelegate;
        public Action DisableDownHotkeyDelegate;
        public Action EnableDownHotkeyDelegate;
        public Action DisableEditHotkeyDelegate;
        public Action EnableEditHotkeyDelegate;
        public Action DisableChatHotkeyDelegate;
        public Action EnableChatHotkeyDelegate;
        public Action DisableToggleFlightModeHotkeyDelegate;
        public Action EnableToggleFlightModeHotkeyDelegate;
        public Action DisableMuteHotkeyDelegate;
        public Action EnableMuteHotkeyDelegate;

        public Action DisableForcedFirstPersonDelegate;
        public Action EnableForcedFirstPersonDelegate;
        public Action DisableForcedFlightDelegate;
        public Action EnableForcedFlightDelegate;
        public Action DisableForcedNoFlightDelegate;
        public Action EnableForcedNoFlightDelegate;

        /// <summary>
        /// Each pair only sets a mode one way or the other. Nothing here reports the current mode,
        /// so content that must restore a mode has to remember it itself.
        /// </summary>
        public Action SwitchTo3DOFDelegate;
        public Action SwitchTo6DOFDelegate;
        public Action SwitchToMonoscopicRenderingDelegate;
        public Action SwitchToStereoscopicRenderingDelegate;
        public Action SwitchOn360CursorDelegate;
        public Action SwitchOff360CursorDelegate;

        public Action MuteDelegate;
        public Action UnmuteDelegate;
    }
}
