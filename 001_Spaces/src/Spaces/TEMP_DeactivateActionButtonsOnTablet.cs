/*
 * Each time this object is enabled while the rig type is Mobile, it makes the listed feature
 * buttons non-interactable and skips empty entries. Other rig types leave the buttons unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Spaces
{
    public class TEMP_DeactivateActionButtonsOnTablet : MonoBehaviour
    {
        [SerializeField] 
        private Spaces_UI_Button[] _featureButtonsToDeactivate;

        private void OnEnable()
        {
            if(SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.Mobile)
            {
                // tablet version -> set certain feature buttons to non-interactable
                foreach (var button in _featureButtonsToDeactivate)
                {
                    if(button == null)
                        continue;

                    button.interactable = false;
                    Debug.Log("Deactivated action button: " + button.name + " for tablet version", this);
                }   
            }    
        }
    }
}
