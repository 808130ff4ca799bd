/*
 * Links a lock toggle in an editor hierarchy row to the WorkspaceObject of the row's item. Start
 * wires the toggle to OnLockButton and the object's interactability event to SetState, then copies
 * the current value onto the toggle. A toggle change asks for Fusion state authority and then
 * writes mediumIsInteractable, while network changes come back through SetState. OnDestroy removes
 * both subscriptions.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.UIControls.DockPanels;
using Fusion;
using System.Collections;
using Battlehub.UIControls;
using UnityEngine;
using UnityEngine.Assertions;
using DragEventArgs = Battlehub.RTCommon.DragEventArgs;
using DropEventArgs = Battlehub.RTCommon.DropEventArgs;

namespace Melritec.Spaces
{
    public class SpacesEditmodeObjectLocker : MonoBehaviour
    {
        [SerializeField] private Spaces_UI_Toggle toggle;
        private VirtualizingTreeViewItem _item;
        private WorkspaceObject _workspaceObject;

        private void Start()
        {
            _item = GetComponent<VirtualizingTreeViewItem>();
            if (_item == null)
            {
                Debug.LogError("SpacesEditmodeObjectLocker: VirtualizingTreeViewItem not found", this.gameObject);
                return;
            }

            // A row with no bound item returns before any subscription, and the null checks in
            // OnDestroy then skip cleanup.
            if (_item.Item == null)
            {
                return;
            }
                
            // The item is cast with as to ExposeToEditor, and the WorkspaceObject is searched on
            // it and its children.
            _workspaceObject = (_item.Item as ExposeToEditor).GetComponentInChildren<WorkspaceObject>();

            if (toggle != null)
            {
                toggle.onValueChanged.AddListener(OnLockButton);
            }
            
            Debug.Log($"{_workspaceObject.name} was found!", _workspaceObject.gameObject);
            _workspaceObject.OnInteractabilityChanged += SetState;
            // Initial sync so the toggle matches the current value before any change event
            // arrives.
            SetState(_workspaceObject.mediumIsInteractable);

        }

        private void OnDestroy()
        {
            if (toggle != null)
            {
                toggle.onValueChanged.RemoveListener(OnLockButton);
            }

            if (_workspaceObject != null)
            {
                _workspaceObject.OnInteractabilityChanged -= SetState;
            }
        }

        /// <summary>
        /// A coroutine is used because state authority arrives over the network, frames after it is
        /// requested.
        /// </summary>
        public void OnLockButton(bool locked)
        {
            StartCoroutine(SetLockedStateWithAuthority(locked));
        }

        IEnumerator SetLockedStateWithAuthority(bool locked)
        {
            _workspaceObject.Object.RequestStateAuthority();
            float timer = 0;
            // Waits until this peer holds state authority or about five seconds of frame time
            // pass, then writes the value in either case.
            while (!_workspaceObject.Object.HasStateAuthority && timer < 5)
            {
                timer += Time.deltaTime;
                yield return null;
            }

            _workspaceObject.mediumIsInteractable = locked;
            yield break;
        }
        
        public void SetState(bool locked)
        {
            // Without notification, so a network change does not call OnLockButton and write the
            // value back.
            toggle.SetIsOnWithoutNotify(locked);
        }
    }
}
