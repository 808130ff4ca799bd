/*
 * Lets a rig be switched during play by editing the _rigType field in the Inspector. Start waits
 * for SpacesRigManager and copies its current rig type into both fields. OnValidate then maps a
 * changed value to the manager's matching rig and activates it.
 */
using System.Collections;
using Spaces;
using UnityEngine;

namespace Spaces.Testing
{
    public class SpacesRigManagerTest : MonoBehaviour
    {
        [SerializeField] private SpacesPlayerRigType _rigType = SpacesPlayerRigType.Desktop;
        
        private SpacesPlayerRigType _previous;
        private IEnumerator Start()
        {
            yield return SpacesRigManager.WaitUntilRigInitializedCoroutine();
            
            Debug.Log("RigManagerTest - Manager Initialized");
            // Setting _previous to the same value makes the next OnValidate do nothing until the
            // field is actually edited.
            _rigType = SpacesRigManager.Instance.CurrentRigType;
            _previous = _rigType;
        }

        void OnValidate()
        {
            // Unity also calls OnValidate in edit mode and when the script loads, so this returns
            // outside play mode, while the component is disabled, or before the manager exists.
            if(!enabled || !Application.isPlaying || !SpacesRigManager.Instance) return;
            if(_previous == _rigType) return;
            
            Debug.Log("RigManagerTest - Changing Rig");
            SpacesPlayerRig rig = null;
            switch (_rigType)
            {
                case SpacesPlayerRigType.Desktop:
                    Debug.Log("RigManagerTest - Desktop");
                    rig = SpacesRigManager.Instance.DesktopRig;
                    break;
                case SpacesPlayerRigType.Mobile:
                    Debug.Log("RigManagerTest - Mobile");
                    rig = SpacesRigManager.Instance.MobileRig;
                    break;
                case SpacesPlayerRigType.VR:
                    Debug.Log("RigManagerTest - VR");
                    rig = SpacesRigManager.Instance.VRRig;
                    break;
                default:
                    break;
            }
            _previous = _rigType;
            SpacesRigManager.Instance.ActivateRig(rig);
        }
    }
}
