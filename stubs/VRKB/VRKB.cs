// Stand-in for the VR keyboard package (VRKB): the keyboard, key and controller the files name.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace VRKB
{
    /// <summary>A keyboard in the world: holds its text and raises its events; keys are pressed by the host or a test through the events.</summary>
    public class KeyboardBehaviour : MonoBehaviour
    {
        public string PlaceholderText = "";
        public string Text = "";

        public UnityEvent<string> OnConfirm = new UnityEvent<string>();
        public UnityEvent<string> OnCancel = new UnityEvent<string>();
        public UnityEvent<KeyBehaviour, Collider, bool> OnKeyPress = new UnityEvent<KeyBehaviour, Collider, bool>();

        /// <summary>Prepares the keyboard for input; the files call it again after changing the text.</summary>
        public void Start()
        {
            if (Text == null) Text = "";
        }
    }

    /// <summary>A key of the keyboard; its configuration holds the labels it types.</summary>
    public class KeyBehaviour : MonoBehaviour
    {
        [Serializable]
        public class KeyConfig
        {
            public string[] Labels = new string[0];
        }

        public KeyConfig Config = new KeyConfig();
    }

    /// <summary>A controller that presses keys.</summary>
    public class OculusControllerBehaviour : MonoBehaviour
    {
        /// <summary>The haptic pulses given so far (what the controller would have shown).</summary>
        public int Vibrations;

        /// <summary>A haptic pulse; no device is driven in the stand-in, the pulse is counted.</summary>
        public void Vibrate()
        {
            Vibrations++;
        }
    }
}
