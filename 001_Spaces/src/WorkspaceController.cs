/*
 * Tracks every WorkspaceObject by id in static dictionaries, snapshots their properties, and saves
 * or loads those snapshots through the platform client. propertiesById serves as the baseline of
 * the last saved or clean-marked state; a save rebuilds it, posts it as JSON, and puts the old
 * baseline back if the post fails. Loading replaces both dictionaries and hands each stored entry
 * to MediaController to create. Dirty checking compares each tracked object's current properties
 * with the baseline in a coroutine, which WorkspaceIsDirty starts lazily, so a first query answers
 * false until a later call sees the result.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces.Platform;
using UnityEngine.Events;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using Melritec.Spaces;
using System;

public class WorkspaceController : MonoBehaviour
{
    public string workspaceIdentifier, saveFile, savePath;

    /// <summary>
    /// The first instance to wake keeps this slot; later ones destroy their GameObject.
    /// </summary>
    public static WorkspaceController Instance;
    bool isDirty;
    Coroutine dirtyCheckRoutine = null;

    /// <summary>
    /// Created in Awake only when absent, so entries already present are kept.
    /// </summary>
    public static Dictionary<uint, WorkspaceObject> workspaceObjectsById;
    /// <summary>
    /// Null until a save, a restore, MarkClean or the registration of a persisted object builds it.
    /// </summary>
    public static Dictionary<uint, WorkspaceObjectProperties> propertiesById;

    public static event Action OnWorkspacesListUpdated;

    public bool IsSaving { get; private set; } = false;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }

        if (workspaceObjectsById == null) workspaceObjectsById = new Dictionary<uint, WorkspaceObject>();
    }

    public void Save()
    {
        SaveOnline();
    }

    [ContextMenu("DumpJSON (NewtonSoft)")]
    public void DumpJSON()
    {
        Debug.Log("WorkspacesController: Save Snapshot Online");
        if (string.IsNullOrEmpty(workspaceIdentifier))
        {
            Debug.LogWarning("Not in a Workspace");
            return;
        }

        // The saved baseline comes back after the dump, so dumping does not make changes read clean.
        Dictionary<uint, WorkspaceObjectProperties> savedBaseline = propertiesById;
        UpdateWorkspaceObjectsById();
        UpdatePropertiesById();

        Debug.Log(String.Format("{0} objects to serialize found.",propertiesById.Count));

        // Uses Newtonsoft with indentation and reference loops ignored, which is a different
        // serializer from the JsonUtility call SaveOnline posts with.
        string serializedWorkspaceContainer = JsonConvert.SerializeObject(new WorkspaceContainer(propertiesById.Values.ToList()), Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

        Debug.Log("==== JSON Snapshot ====");
        Debug.Log(serializedWorkspaceContainer);
        Debug.Log("=======================");
        // Puts the old baseline back so the dump leaves the dirty state as it was.
        propertiesById = savedBaseline;
    }

    public void SaveOnline()
    {
        Debug.Log("WorkspacesController: Save Snapshot Online");
        if (string.IsNullOrEmpty(workspaceIdentifier))
        {
            Debug.LogWarning("Not in a Workspace");
            return;
        }

        // The saved baseline comes back if the post fails, so the unsaved changes stay dirty.
        Dictionary<uint, WorkspaceObjectProperties> savedBaseline = propertiesById;
        UpdateWorkspaceObjectsById();
        UpdatePropertiesById();

        Debug.Log(String.Format("{0} objects to serialize found.",propertiesById.Count));

        // JsonUtility writes the container's serialized data list of property snapshots.
        string serializedWorkspaceContainer = JsonUtility.ToJson(new WorkspaceContainer(propertiesById.Values.ToList()));
        // Stays true until either the success or the failure callback runs.
        IsSaving = true;
        SpacesPlatformClient.instance.PostWorkspaceSnapshot((msg) => {
            IsSaving = false;
            LogMessageCallback(msg.message);

            // On success every tracked object counts as persisted, and the propertiesById just
            // built stays as the new baseline.
            foreach (WorkspaceObject obj in workspaceObjectsById.Values)
            {
                obj.isPersisted = true;
            }

            isDirty = false;

            // FindObjectOfType gives null when no syncer exists, hence the null-conditional call.
            WorkspaceSyncer syncer = FindObjectOfType<WorkspaceSyncer>();            
            syncer?.SetSavedAt();
        }, (msg) => {
            IsSaving = false;
            // The baseline from before the save comes back, so the changes still compare as
            // unsaved.
            propertiesById = savedBaseline;
            LogMessageCallback(msg);
        }, workspaceIdentifier, serializedWorkspaceContainer);
    }

    public void LoadOnline()
    {
        Debug.Log("WorkspacesController: Load Snapshot Online");

        SpacesPlatformClient.instance.GetWorkspaceSnapshot((WorkspaceContainer container) =>
        {
            Debug.Log("WorkspacesController: Got Snapshot data, restoring objects");
            RestoreContainer(container);

        }, (msg) =>
        {
            Debug.Log("WWWCallback message: " + msg);
        }, workspaceIdentifier);
    }

    public class WorkspaceContainer {
        [SerializeField]
        public List<WorkspaceObjectProperties> data;
        public WorkspaceContainer(List<WorkspaceObjectProperties> data){
            this.data = data;
        }
    }

    public void LogMessageCallback(string msg)
    {
        Debug.Log("WWWCallback message: " + msg);

    }

    public void UpdateWorkspaceObjectsById()
    {
        // Clear any ghosts
        foreach (uint objId in workspaceObjectsById.Keys.ToList())
        {
            // Destroyed Unity objects compare equal to null; removing them runs over a ToList
            // copy, as changing a dictionary while enumerating its keys would throw.
            if (workspaceObjectsById[objId] == null)
            {
                workspaceObjectsById.Remove(objId);
            }
        }

        // Refresh dictionary
        foreach (WorkspaceObject workspaceObj in FindObjectsOfType<WorkspaceObject>())
        {
            // An id already present keeps its first object, so of two objects sharing an id only
            // one is tracked.
            if (!workspaceObjectsById.ContainsKey(workspaceObj.workspaceObjectId))
                workspaceObjectsById.Add(workspaceObj.workspaceObjectId, workspaceObj);
        }

    }

    public void UpdatePropertiesById()
    {
        // A new dictionary rather than a cleared one, so a reference held elsewhere, as in
        // savedBaseline, keeps the earlier snapshot. It includes objects not yet persisted.
        propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();
        foreach(uint objId in workspaceObjectsById.Keys)
        {
            propertiesById[objId] = workspaceObjectsById[objId].GetProperties();
        }
    }

    /// <summary>
    /// Makes the current state the baseline without saving anything.
    /// </summary>
    public void MarkClean()
    {
        UpdatePropertiesById();
        isDirty = false;
    }

    public void RestoreContainer(WorkspaceContainer container)
    {
        workspaceObjectsById = new Dictionary<uint, WorkspaceObject>();
        propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();

        foreach (WorkspaceObjectProperties props in container.data)
        {
            // Both dictionaries were just emptied, so this finds only ids registered while this
            // loop runs.
            if (workspaceObjectsById.ContainsKey(props.id))
            {
                Debug.LogWarning("Object with SpacesNetworkIdentity " + props.id + " already exits");
                continue;
            }

            // A failure restoring one entry is logged and the loop goes on with the next.
            try
            {
                RestoreObject(props);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    private static void RestoreObject(WorkspaceObjectProperties props)
    {
        Debug.Log("Restore WorkspacesObject ID: " + props.id);

        if (propertiesById == null)
        {
            propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();
        }

        MediaController.Instance.CreateWorkspaceObject(props, true);
    }


    public uint GetNewUniqueId()
    {
        // Random.Range with int bounds excludes the maximum, so ids fall between 0 and 268435454;
        // a draw is repeated until it matches no tracked id.
        uint ret = (uint)UnityEngine.Random.Range(0, 268435455);
        while (workspaceObjectsById != null && workspaceObjectsById.ContainsKey(ret))
        {
            ret = (uint)UnityEngine.Random.Range(0, 268435455);
        }
        return ret;
    }

    public void RegisterWorkspaceObject(WorkspaceObject wo)
    {
        // A second registration under an id already tracked is ignored.
        if (!workspaceObjectsById.ContainsKey(wo.workspaceObjectId))
        {
            workspaceObjectsById.Add(wo.workspaceObjectId, wo);
            
            
            // Only persisted objects join the baseline here, so a new unsaved object leaves the
            // counts unequal and the workspace reads as dirty.
            if (wo.isPersisted)
            {
                if (propertiesById == null)
                {
                    propertiesById = new Dictionary<uint, WorkspaceObjectProperties>();
                }
                propertiesById[wo.workspaceObjectId] = wo.GetProperties();

                Debug.Log("--- Registered Object: -----\n" + JsonUtility.ToJson(propertiesById[wo.workspaceObjectId]));
            }
        }
    }

    public void UnregisterWorkspaceObject(WorkspaceObject wo)
    {
        // Manage Whiteboards and other "special" wos that have a focus manager.
        WhiteboardFocusManager fm = wo.GetComponentInChildren<WhiteboardFocusManager>(true);
        // The active focus is shut off before the object leaves the tracked set.
        if(fm != null && fm.isFocusActive)
        {
            fm.focusManager.DisableFocus();
        }

        // Update the list of currently extant objects
        workspaceObjectsById.Remove(wo.workspaceObjectId);
    }

    /// <summary>
    /// Answers from the cached flag; if it is false and no check is running, a throttled check
    /// starts and false is returned for now.
    /// </summary>
    public bool WorkspaceIsDirty()
    {
        if (String.IsNullOrEmpty(workspaceIdentifier)) return false;
        if (isDirty) return true;
        if(dirtyCheckRoutine == null){
            dirtyCheckRoutine = StartCoroutine(DirtyCheckRoutine(true));
        }
        return false;
    }

    public IEnumerator DirtyCheckRoutine(bool throttle = false)
    {
        if (string.IsNullOrEmpty(workspaceIdentifier))
        {
            // Not an editable workspace
            isDirty = false;
            dirtyCheckRoutine = null;
            yield break;
        }

        UpdateWorkspaceObjectsById();
        // Throttling spreads the work: one frame after the refresh, then one frame after each
        // object.
        if (throttle) yield return null;

        // Any difference in counts, for example 5 tracked objects against 4 saved, marks the
        // workspace dirty without comparing properties.
        if ((workspaceObjectsById != null && propertiesById == null) || workspaceObjectsById.Count != propertiesById.Count)
        {
            Debug.LogWarning("Workspace Is Dirty! (Object Count)", gameObject);
            isDirty = true;
            dirtyCheckRoutine = null;
            yield break;
        }

        // A copy, as objects can register or leave while the throttled check waits a frame; one
        // destroyed meanwhile has left the workspace, which makes it dirty.
        foreach(WorkspaceObject wo in workspaceObjectsById.Values.ToList())
        {
            if (wo == null)
            {
                isDirty = true;
                dirtyCheckRoutine = null;
                yield break;
            }

            // An object missing from the baseline, or whose current properties fail Equals against
            // the saved ones, makes the workspace dirty.
            if(!propertiesById.ContainsKey(wo.workspaceObjectId) || !wo.GetProperties().Equals(propertiesById[wo.workspaceObjectId]))
            {
                Debug.LogWarning("Workspace Is Dirty! (" + wo.name + ")", wo.gameObject);
                
                Debug.Log("--- Saved: -----\n" + (propertiesById.ContainsKey(wo.workspaceObjectId) ? JsonUtility.ToJson(propertiesById[wo.workspaceObjectId]) : "none"));
                Debug.Log("--- Current: ---\n" + JsonUtility.ToJson(wo.GetProperties()) + "\n------");

                isDirty = true;
                dirtyCheckRoutine = null;
                yield break;
            }

            if (throttle) yield return null;
        }

        Debug.Log("Workspace is clean, no changes found.");
        isDirty = false;
        // The handle is cleared only after one more frame, so WorkspaceIsDirty cannot start
        // another check in the same frame.
        yield return null;
        dirtyCheckRoutine = null;
    }
}
