/*
 * Makes a scene object editable in the runtime editor and keeps it in step with the hierarchy list
 * and with Fusion state authority. Start registers the object with the ModifiableObjectList, which
 * builds a list entry and hands it back through SetListEntry. Selecting or unselecting the object
 * in the editor then requests or releases state authority and marks that entry. Game mode changes
 * set isModifiable, delete requests from a Deletable or from the editor's destroy marking go to
 * MediaController, and editor scale changes are copied into the WorkspaceObject. OnDestroy removes
 * the object from the list and detaches the handlers that Start attached.
 */
using Fusion;
using System;
using System.Linq;
using System.Collections.Generic;
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using RTSL;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Events;
using PrecisionGizmos;
using Pritatec;
using Object = UnityEngine.Object;


namespace Melritec.Spaces
{
    /// <summary>
    /// Start and OnDestroy hook the Selected and Unselected events of this component through
    /// GetExposeToEditor, so it has to be present.
    /// </summary>
    [RequireComponent(typeof(ExposeToEditor))]
    [SelectionBase]
    public class ModifiableObject : MonoBehaviour, IStateAuthorityChanged
    {
        #region Fields

        /// <summary>
        /// Set in Start by a scene search, and used again in OnDestroy, so OnDestroy depends on
        /// Start having run.
        /// </summary>
        private ModifiableObjectList modList;
        private ModifiableObjectListEntry listEntry;
        /// <summary>
        /// Resolved in Awake so that Start can reach the editor's object event source before it
        /// subscribes.
        /// </summary>
        private IRTE runtimeEditor;
        /// <summary>
        /// Keeps the registry that Start subscribed to, so OnDestroy can detach from the same
        /// instance; it stays null if Start never ran, and OnDestroy checks for that.
        /// </summary>
        private IRuntimeObjects m_object;
        private ExposeToEditor exposeToEditor;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Changed only through ToggleInteractability; it is true while the game mode is Edit and
        /// false in every other mode.
        /// </summary>
        public bool isModifiable { get; private set; }
        public ModifiableObjectListEntry ListEntry { get => listEntry; }
        /// <summary>
        /// Calls GetComponent on every access rather than caching the result.
        /// </summary>
        public WorkspaceObject WorkspaceObject { get => GetComponent<WorkspaceObject>(); }

        /// <summary>
        /// Looks the component up on first use and reuses it on later calls.
        /// </summary>
        private ExposeToEditor GetExposeToEditor
        {
            get
            {
                if (exposeToEditor == null)
                {
                    exposeToEditor = GetComponent<ExposeToEditor>();
                }
                return exposeToEditor;
            }
        }
        
        public Interactable Interactable => GetComponent<Interactable>();

        #endregion Properties


        #region Unity Functions

        private void Awake()
        {
            Debug.Log($"ExposeToEditor: {gameObject.TryGetComponent<ExposeToEditor>(out ExposeToEditor exposeComponent)}");
            // Resolved here rather than in Start so the reference exists before any Start method
            // runs.
            runtimeEditor = IOC.Resolve<IRTE>();
        }

        private void Start()
        {
            // Passing true lets FindObjectOfType also return a list that sits on an inactive
            // GameObject.
            if (modList == null)
                modList = FindObjectOfType<ModifiableObjectList>(true);

            GamemodeManager.Instance.OnGamemodeChanged += ToggleState;

            GetExposeToEditor.Selected.AddListener(OnSelected);
            GetExposeToEditor.Unselected.AddListener(OnUnselected);

            // When the editor has no Object source, transform changes are not tracked, and
            // OnDestroy skips the matching unsubscribe.
            if (runtimeEditor.Object != null) // runtimeEditor.Object is the same as IRTE.Object
            {
                runtimeEditor.Object.TransformChanged += OnTransformChanged;
            }

            // Deletable is optional; only objects that carry one receive its forward-delete
            // callback.
            if (TryGetComponent(out Deletable delete))
            {
                delete.OnForwardDelete += OnForwardDelete;
            }

            // Subscribe to MarkAsDestroyedChanged to handle deletion events
            m_object = IOC.Resolve<IRTE>().Object;
            // The handler is attached to the shared registry rather than to this object, so the
            // ExposeToEditor overload compares the object against this gameObject before it
            // deletes anything.
            m_object.MarkAsDestroyedChanged += OnForwardDelete;

            // Registration runs after every hook is in place; during this call the list builds an
            // entry and passes it back through SetListEntry.
            modList.AddModifiableObject(this);
        }

        /// <summary>
        /// Parameterless overload for Deletable.OnForwardDelete; deletion is handed to
        /// MediaController instead of destroying the object here.
        /// </summary>
        private void OnForwardDelete()
        {
            MediaController.Instance.DestroyModifiableObject(this);
        }

        private void OnForwardDelete(ExposeToEditor obj)
        {
            // Ignores destroy markings for every object except this one.
            if (obj.gameObject != gameObject) return;
                MediaController.Instance.DestroyModifiableObject(this);
        }

        private void OnDestroy()
        {
            // Besides removing the list entry, RemoveModifiableObject also asks the runtime editor
            // to delete this GameObject.
            modList.RemoveModifiableObject(this);
            GamemodeManager.Instance.OnGamemodeChanged -= ToggleState;

            GetExposeToEditor?.Selected.RemoveListener(OnSelected);
            GetExposeToEditor.Unselected.RemoveListener(OnUnselected);

            if (runtimeEditor.Object != null) // runtimeEditor.Object is the same as IRTE.Object
            {
                runtimeEditor.Object.TransformChanged -= OnTransformChanged;
            }

            if (TryGetComponent(out Deletable delete))
            {
                delete.OnForwardDelete -= OnForwardDelete;
            }

            // Unsubscribe from MarkAsDestroyedChanged
            if (m_object == null) return;
            m_object.MarkAsDestroyedChanged -= OnForwardDelete;
        }

        #endregion Unity Functions


        #region Accessibility and Visibility

        // Switch ON/OFF according to GamemodeManager activity
        protected void ToggleState(GamemodeManager.Gamemode mode)
        {
            // Edit maps to true; every other mode maps to false.
            if (mode == GamemodeManager.Gamemode.Edit)
            {
                ToggleInteractability(true);
            }
            else
            {
                ToggleInteractability(false);
            }
        }

        /// <summary>
        /// With a value, every renderer in the hierarchy is set to it; with null, each renderer
        /// flips its own state. For example, one enabled and one disabled renderer become disabled
        /// and enabled.
        /// </summary>
        protected void ToggleView(bool? isVisible = null)
        {
            foreach (Renderer r in gameObject.GetComponentsInChildren<Renderer>())
            {
                if (isVisible.HasValue)
                {
                    r.enabled = isVisible.Value;
                }
                else
                {
                    r.enabled = !r.enabled;
                }
            }
        }

        public void ToggleInteractability(bool state)
        {
            isModifiable = state;
        }

        #endregion Accessibility and Visibility


        #region Functions

        /// <summary>
        /// Requests Fusion state authority so this client can write the networked state; an object
        /// without a NetworkObject only updates its list entry.
        /// </summary>
        public void OnSelected(ExposeToEditor obj)
        {
            GetComponent<NetworkObject>()?.RequestStateAuthority(); // RequestStateAuthority when selected

            // Adapt name of Hierarchy-List entry
            listEntry?.SetSelected(true);
        }

        /// <summary>
        /// Gives authority back so another client can select the object and take over.
        /// </summary>
        public void OnUnselected(ExposeToEditor obj)
        {
            GetComponent<NetworkObject>()?.ReleaseStateAuthority(); // ReleaseStateAuthority when unselected

            // Adapt name of Hierarchy-List entry
            listEntry?.SetSelected(false);
        }

        /// <summary>
        /// Inverts the flag, so hidden true calls ToggleView(false) and disables every renderer.
        /// </summary>
        public void SetHidden(bool state)
        {
            ToggleView(!state);
        }

        /// <summary>
        /// Called from the list entry's lock toggle, which can only be used while the object is
        /// selected.
        /// </summary>
        public void SetLocked(bool state)
        {           
            WorkspaceObject.mediumIsInteractable = state;
        }

        #endregion Functions

        public void SetListEntry(ModifiableObjectListEntry entry)
        {
            listEntry = entry;
        }

        /// <summary>
        /// If this client no longer holds authority and the object is selected, the whole editor
        /// selection is cleared, not only this object.
        /// </summary>
        public void StateAuthorityChanged()
        {
            var p_no = GetComponent<NetworkObject>();

            if (p_no != null && !p_no.HasStateAuthority)
            {
                Debug.Log("StateAuthority lost, clear selection.", this);
                if (IOC.Resolve<IRTE>().Selection.objects != null)
                {
                    if (IOC.Resolve<IRTE>().Selection.objects.Contains(gameObject))
                    {
                        IOC.Resolve<IRTE>().Selection.objects = new GameObject[0];
                    }
                }
            }
        }

        /// <summary>
        /// Reacts only to transform changes on this object's own ExposeToEditor and stores its
        /// local scale on the WorkspaceObject.
        /// </summary>
        private void OnTransformChanged(ExposeToEditor rteObject)
        {
            if (rteObject != GetExposeToEditor) return;

            if (rteObject.GetComponent<WorkspaceObject>().workspaceObjectId == this.WorkspaceObject.workspaceObjectId)
                this.WorkspaceObject.mediaObjectScale = rteObject.transform.localScale;
        }

        /// <summary>
        /// Does nothing when the object has no Interactable.
        /// </summary>
        public void InteractabilityChanged(bool state)
        {
            if (Interactable != null)
            {
                Debug.Log($"Setting interactable state to: {state} for {gameObject.name}", this);
                Interactable.IsInteractable = state;
            }
        }

        public bool showBoundGizmos; // Inspector-toggle

        /// <summary>
        /// Draws a blue box around each non-sprite renderer, then a yellow box around the union of
        /// the renderers when there are two or more.
        /// </summary>
        public void OnDrawGizmos()
        {
            if(!showBoundGizmos) return;

            var renderers = GetComponentsInChildren<Renderer>();
            if (renderers != null)
            {
                foreach(var r in renderers)
                {
                    if(r is SpriteRenderer) continue;

                    var b = r.bounds;
                    Gizmos.matrix = Matrix4x4.identity;
                    Gizmos.color = Color.blue;
                    Gizmos.DrawWireCube(b.center, b.size);
                }
                

                Bounds combinedBounds = new Bounds(); // Initialize combined bounds to zero.
                combinedBounds.size = Vector3.zero;

                // With a single renderer the union would match its blue box, so the yellow box is
                // drawn only for two or more renderers.
                if (renderers.Length > 1)
                {
                    // Combine bounds of all renderers.
                    combinedBounds = renderers[0].bounds;
                    for (int i=1; i<renderers.Length; i++)
                    {
                        if(renderers[i] is SpriteRenderer) continue;
                        combinedBounds.Encapsulate(renderers[i].bounds);
                    }
                    Gizmos.matrix = Matrix4x4.identity;
                    Gizmos.color = Color.yellow;
                    Gizmos.DrawWireCube(combinedBounds.center, combinedBounds.size);
                }
            }
        }

        [ContextMenu("RecalculateCollider")]
        public void RecalculateCollider()
        {
            // Fits an existing BoxCollider to the combined renderer bounds; with zero or one
            // renderer, or with no BoxCollider, nothing is changed.
            var renderers = MediaController.GetRenderers(gameObject);
            Bounds combinedBounds = new Bounds(); // Initialize combined bounds to zero.
            combinedBounds.size = Vector3.zero;

            if (renderers.Length > 1)
            {
                // Combine bounds of all renderers.
                combinedBounds = renderers[0].bounds;
                for (int i=1; i<renderers.Length; i++)
                {
                    if(renderers[i] is SpriteRenderer) continue;
                    combinedBounds.Encapsulate(renderers[i].bounds);
                }

                if(TryGetComponent(out BoxCollider boxCollider))
                {
                    // The center and size are converted to local space; the size is divided by
                    // the world scale, so a 4 m world size at scale 2 gives a local size of 2.
                    boxCollider.center = transform.InverseTransformPoint(combinedBounds.center);
                    Vector3 scale = transform.lossyScale;
                    boxCollider.size = new Vector3(combinedBounds.size.x / scale.x, combinedBounds.size.y / scale.y, combinedBounds.size.z / scale.z);
                }
            }
        }

        [ContextMenu("AddBoxCollider")]
        public void AddBoxCollider()
        {
            // Always adds a new collider. Only glb media get it sized here; other types keep the
            // size the new collider starts with.
            BoxCollider boxCollider = gameObject.AddComponent<BoxCollider>();

            if(WorkspaceObject.mediaObjectType == MediaController.MediaType.glb)
            {
                Bounds combinedBounds = MediaController.CalculateLocalBounds(gameObject);

                boxCollider.center = transform.InverseTransformPoint(combinedBounds.center);
                // Doubling the extents gives the full size, and the result is divided by the x
                // scale only. For example, extents (1,2,1) at localScale.x 2 give a size of
                // (1,2,1).
                boxCollider.size = combinedBounds.extents * 2 / transform.localScale.x;
            }
        }
    }
}
