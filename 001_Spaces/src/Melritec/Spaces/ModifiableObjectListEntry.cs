/*
 * Drives one row of the hierarchy list for a ModifiableObject. Init links the row and the object
 * both ways, hooks up the row, visibility, lock and delete controls, and starts with the extra
 * controls disabled. Selection flows in both directions: turning the row on sets the runtime
 * editor selection, and the object calls SetSelected when editor selection changes. SetSelected
 * syncs the toggle without raising its event and enables or disables the controls. A game mode
 * change deselects the row locally.
 */
using Battlehub.RTCommon;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class ModifiableObjectListEntry : MonoBehaviour
    {
        #region Fields

        // Toggles
        public Image background;
        [SerializeField] private TextMeshProUGUI nameObject;
        [SerializeField] private Toggle listObjectToggle;
        [SerializeField] private Toggle visibilityToggle;
        [SerializeField] private Toggle lockToggle;
        [SerializeField] private Button deleteButton;

        /// <summary>
        /// Set in Init; every handler below expects Init to have run first.
        /// </summary>
        private ModifiableObject modObject;

        // variables
        private bool isSelected;

        #endregion Fields

        #region Functions
        public void Init(ModifiableObject modObject)
        {
            this.modObject = modObject;
            modObject.SetListEntry(this);

            // setup modifiable object list entry
            isSelected = false;
            GamemodeManager.Instance.OnGamemodeChanged += GamemodeChanged;
            // Puts the Toggle on this GameObject into the parent's ToggleGroup, so the parent must
            // have a ToggleGroup component.
            transform.parent.GetComponent<ToggleGroup>().RegisterToggle(GetComponent<Toggle>());

            // setup UI-Toggles (Visibility, Lock)
            listObjectToggle?.onValueChanged.AddListener(OnListSelectionChanged);
            visibilityToggle?.onValueChanged.AddListener(OnHideButton);
            lockToggle?.onValueChanged.AddListener(OnLockButton);
            deleteButton?.onClick.AddListener(OnDeleteButton);

            // The visibility, lock and delete controls stay disabled until the row is selected.
            visibilityToggle.interactable = false;
            lockToggle.interactable = false;
            deleteButton.interactable = false;

            string name = modObject.gameObject.name;
            // Removes every "(Clone)" from the instantiated name, so "Chair(Clone)" is shown as
            // "Chair".
            if(name.Contains("(Clone)"))
            {
                name = name.Replace("(Clone)", "");
            }

            SetName(name);
            // Set without notification, so showing the state does not write the networked lock
            // field back (that write needs state authority).
            SetLockToggle(modObject.Interactable != null ? modObject.Interactable.IsInteractable : false);
        }

        /// <summary>
        /// A toggle value of true means hidden, which disables the object's renderers.
        /// </summary>
        public void OnHideButton(bool hidden)
        {
            modObject.SetHidden(hidden);
        }

        public void OnLockButton(bool locked)
        {
            modObject.SetLocked(locked);
        }

        public void OnDeleteButton()
        {
            MediaController.Instance.DestroyModifiableObject(modObject);
        }

        private void OnDestroy()
        {
            Debug.Log($"### OnDestroy {name}...", this);
            // During teardown the manager may already be gone, so the unsubscribe is guarded.
            if (GamemodeManager.Instance != null)
                GamemodeManager.Instance.OnGamemodeChanged -= GamemodeChanged;
            transform.parent.GetComponent<ToggleGroup>().UnregisterToggle(GetComponent<Toggle>());

            // remove UI-Toggle listeners (Visibility, Lock)
            listObjectToggle?.onValueChanged.RemoveListener(OnListSelectionChanged);
            visibilityToggle?.onValueChanged.RemoveListener(modObject.SetHidden);
            lockToggle?.onValueChanged.RemoveListener(modObject.SetLocked);
            deleteButton?.onClick.RemoveListener(OnDeleteButton);

            if (GamemodeManager.Instance != null)
            {
                Debug.Log($"### OnDestroy, GamemodeChangeCount = \n{GamemodeManager.Instance.OnGamemodeChanged.GetInvocationList().Length}, {GetCallbacks(GamemodeManager.Instance.OnGamemodeChanged)}");
            }
        }

        #endregion Functions

        #region Modify Behaviour

        // When Gamemode is changed, unselect the current object
        private void GamemodeChanged(GamemodeManager.Gamemode mode)
        {
            // Only the row is reset here; the editor selection itself is left unchanged.
            isSelected = false;
            UpdateListButtonInteractability();
        }

        // Selection state of objectList UI element changed (not object.selected)
        private void UpdateListButtonInteractability()
        {
            // Setting the toggle without notification keeps OnListSelectionChanged from running
            // and changing the editor selection again.
            if (listObjectToggle.isOn != isSelected)
            {
                listObjectToggle.SetIsOnWithoutNotify(isSelected);
            }
            visibilityToggle.interactable = isSelected;
            lockToggle.interactable = isSelected;
            deleteButton.interactable = isSelected;
            // The row's own Image acts as the selection highlight.
            GetComponent<Image>().enabled = isSelected;
        }

        // Pointer Clicking objectList UI element
        public void OnListSelectionChanged(bool state)
        {
            // Only turning the toggle on changes the selection; turning it off, for example when
            // another row in the group is turned on, leaves the editor selection as it is.
            if (state)
            {
                IOC.Resolve<IRTE>().Selection.objects = new GameObject[] { modObject.gameObject };
            }
        }

        public void SetSelected(bool isSelected)
        {
            this.isSelected = isSelected;
            UpdateListButtonInteractability();
        }

        #endregion Modify Behaviour

        #region Helper Functions

        public void SetName(string newName)
        {
            // Renames the row's GameObject as well as its label.
            name = newName;
            nameObject.text = newName;
        }

        public void SetLockToggle(bool state)
        {
            lockToggle.SetIsOnWithoutNotify(state);
        }

        /// <summary>
        /// Builds one line per subscriber target of the given delegate; in this class it is used
        /// only by the debug log in OnDestroy.
        /// </summary>
        public string GetCallbacks(System.Action<GamemodeManager.Gamemode> action)
        {
            var retString = "callbacks: \n";
            foreach(System.Delegate callback in action.GetInvocationList())
            {
                retString += $"{callback.Target.ToString()}\n";
            }
            return retString;
        }

        #endregion Helper Functions
    }
}
