/*
 * Declares a component class with no members, so attaching it adds nothing.
 */
using UnityEngine;
using UnityEngine.XR;

public class HidePicoKeyboard : MonoBehaviour
{


}
