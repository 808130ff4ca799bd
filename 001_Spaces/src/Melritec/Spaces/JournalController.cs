/*
 * Manages one journal of ordered text and image entries, shown on an on-screen panel or an
 * in-world panel depending on whether the current rig is VR. Each entry is a GameObject under a
 * content parent, and its sibling order in that hierarchy is the journal's order: SaveJournal
 * sorts by it, turns the entries into JSON and sends that to the backend. Loading uses a static
 * in-memory copy of the last saved or loaded JSON, or else the backend; if the backend fails it
 * uses that copy or a local file. ProcessJournalJson rebuilds the entries from JSON and downloads
 * missing images one at a time. Saves are refused until a load has completed, which keeps an
 * unloaded, placeholder-only journal from being sent over the stored one.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using Spaces;
using Melritec.Spaces.Platform;
using static Melritec.Spaces.Platform.ServerCommunicationCore;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using VRKB;

namespace Melritec.Spaces
{
    /// <summary>
    /// Scene component that keeps itself in the static Instance. It owns the entry GameObjects, the
    /// image texture cache, the media browser state and the XR keyboard listeners while a journal
    /// field has focus.
    /// </summary>
    public class JournalController : MonoBehaviour
    {
        /// <summary>
        /// Panel shown when the rig is not VR; OpenJournal and CloseJournal toggle it against the
        /// in-world panel.
        /// </summary>
        [SerializeField]
        private GameObject onScreenJournalPanel;

        /// <summary>
        /// Optional VR panel; every access checks it for null, and IsOpen counts it only when it
        /// exists and is active.
        /// </summary>
        [SerializeField]
        private GameObject inWorldJournalPanel;

        /// <summary>
        /// Instantiated for each text entry; its root must carry a JournalTextField and a child
        /// TMP_InputField, which SetupNewEntry wires to the model text.
        /// </summary>
        [SerializeField]
        private GameObject journalTextEntryPrefab;

        /// <summary>
        /// Instantiated for each image entry; its root must carry a JournalImageField, which the
        /// loaders fill by media ID.
        /// </summary>
        [SerializeField]
        private GameObject journalImageEntryPrefab;

        /// <summary>
        /// Told to RefreshInputFields after a text entry is added to the on-screen content parent.
        /// </summary>
        [SerializeField]
        private ScrollRectInputManager scrollRectInputManager;

        [SerializeField]
        private ScrollRectInputManager inWorldScrollRectInputManager;

        /// <summary>
        /// The journal that every save, load, add and delete acts on; Start sets it to the single
        /// journal it creates.
        /// </summary>
        private Journal activeJournal;

        [SerializeField]
        private TMP_InputField titleField;

        [SerializeField]
        private TMP_InputField inWorldTitleField;

        /// <summary>
        /// Parent of the on-screen entries. Sibling order here is the saved order, and new top
        /// entries are kept just before the last child.
        /// </summary>
        [SerializeField]
        private Transform contentParent;

        [SerializeField]
        private Transform inWorldContentParent;

        /// <summary>
        /// Restricted to jpg and png each time the media browser opens in non-VR mode.
        /// </summary>
        [SerializeField]
        private MediaListFilter mediaFilter;

        [SerializeField]
        private MediaListFilter inWorldMediaFilter;

        [SerializeField]
        private GameObject mediaBrowser;

        [SerializeField]
        private GameObject inWorldMediaBrowser;

        /// <summary>
        /// Image entry the media browser or a screenshot is filling; SetImageContent writes to it
        /// and CloseMediaBrowser deletes it if it never got an image ID.
        /// </summary>
        private JournalImageField activeImageField;

        /// <summary>
        /// Pretty-printed JSON of the last save or the last backend load. Being static, it outlives
        /// this instance, but Awake resets initialLoadCompleted, so a new instance does not use it
        /// until a load completes.
        /// </summary>
        private static string cachedJournalJson;
        /// <summary>
        /// Becomes true after ProcessJournalJson finishes or the server reports no journal. Until
        /// then SaveJournal refuses to run and LoadJournal ignores the cache.
        /// </summary>
        private static bool initialLoadCompleted;
        /// <summary>
        /// Set when a changed save is sent and cleared only in that save's success callback. While
        /// it is set, SaveJournal sends cachedJournalJson again even when the journal is unchanged.
        /// </summary>
        private static bool journalModifiedSinceLastSave;

        /// <summary>
        /// Non-null while InsertScreenshotRoutine runs, so a second screenshot request is refused
        /// with a warning.
        /// </summary>
        private Coroutine insertScreenShotCoroutine;

        /// <summary>
        /// Holds one journal created in Start; SwitchActiveJournal and OpenJournal index into it.
        /// </summary>
        private List<Journal> journals = new List<Journal>();

        // Journal image loading queue
        private Queue<KeyValuePair<string, JournalImageField>> pendingJournalImages = new Queue<KeyValuePair<string, JournalImageField>>();
        /// <summary>
        /// True while ProcessJournalImageQueue runs, so ProcessJournalJson does not start a second
        /// consumer of the same queue.
        /// </summary>
        private bool isLoadingJournalImages = false;

        public static JournalController Instance { get; private set; }

        /// <summary>
        /// Recomputed on every read, so a rig change switches which parent, panel, filter and
        /// browser later calls use.
        /// </summary>
        private bool inWorldMode => SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR;

        private VRKB.KeyboardBehaviour _xrKeyBoard = null;

        /// <summary>
        /// Searches inactive objects too; the result is kept only once it is non-null, so an absent
        /// keyboard is searched for again on each use.
        /// </summary>
        private VRKB.KeyboardBehaviour xrKeyboard =>
            _xrKeyBoard ?? (_xrKeyBoard = FindObjectOfType<VRKB.KeyboardBehaviour>(true));

        /// <summary>
        /// Shape of the saved JSON for JsonUtility, which serializes only public fields.
        /// </summary>
        [System.Serializable]
        private class SerializableJournal
        {
            public string title;
            public List<SerializableJournalEntry> entries = new List<SerializableJournalEntry>();
        }

        [System.Serializable]
        private class SerializableJournalEntry
        {
            public string type; // "text" or "image"
            /// <summary>
            /// Text of a text entry, or the media object ID of an image entry.
            /// </summary>
            public string content;
        }

        /// <summary>
        /// Either panel being active counts as open; CloseJournal does nothing otherwise.
        /// </summary>
        private bool IsOpen => (inWorldJournalPanel != null && inWorldJournalPanel.activeSelf) ||
                                onScreenJournalPanel.activeSelf;

        private SpacesRigManager rigManager => SpacesRigManager.Instance;

        /// <summary>
        /// Keeps the first instance in Instance and destroys later ones.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Debug.LogError("Multiple JournalControllers detected. Destroying duplicate.");
                Destroy(gameObject);
            }
            // The flag is static, so this makes the next LoadJournal go to the backend even if
            // cachedJournalJson still holds JSON from an earlier instance.
            initialLoadCompleted = false;
        }

        void Start()
        {
            // Create the initial journal
            Journal journal = new Journal();
            journals.Add(journal);
            // Every later add, delete and load uses this journal through activeJournal.
            activeJournal = journal;

            // remove placeholder text entry
            foreach (Transform child in inWorldMode ? inWorldContentParent : contentParent)
            {
                var entry = child.GetComponent<JournalEntry>();
                // journal.entries is still empty here, so every child with a JournalEntry is
                // destroyed; children without one, such as the last child that new entries are
                // kept above, stay.
                if (entry != null && !journal.entries.Contains(entry))
                {
                    Destroy(child.gameObject);
                }
            }

            // Leaves one empty text entry. A load that finds data replaces it, and if the server
            // has no journal it stays as the first entry.
            AddTextFieldOnTop();
            CloseMediaBrowser();

            // Only event users load here, which matches OpenJournal refusing other users.
            if (LocalPlayer.IsEventUser)
            {
                LoadJournal();
            }

            // Closing on room leave also saves through CloseJournal; OnDestroy removes this
            // handler again.
            RoomController.instance.OnRoomLeaving += CloseJournal;

            // close on start to ensure correct hotkey behavior (not consumed when closed)
            CloseJournal();
        }


        void Update()
        {
            // escape to exit journal
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // CloseJournal returns at once when no panel is open, so pressing Escape with the
                // journal closed has no effect.
                CloseJournal();
            }
        }

        void OnDestroy()
        {
            // Destroys the cached textures, which this class created through its loader.
            ClearImageCache();

            // remove room left listener
            RoomController.instance.OnRoomLeaving -= CloseJournal;
        }

        

        public void ToggleJournal()
        {
            if (IsOpen)
            {
                CloseJournal();
            }
            else
            {
                OpenJournal();
            }
        }

        /// <summary>
        /// Shows the panel for the current rig, then reloads the entries. Non-event users are
        /// refused before any panel changes.
        /// </summary>
        public void OpenJournal()
        {
            if (!LocalPlayer.IsEventUser)
            {
                Debug.Log("Won't open Journal, User is not an Event User");
                return;
            }
            
            if (rigManager.CurrentRigType == SpacesPlayerRigType.VR)
            {
                if (inWorldJournalPanel != null)
                    inWorldJournalPanel.SetActive(true);
                onScreenJournalPanel.SetActive(false);

                // In VR the player menu is closed instead of disabling the menu hotkey.
                PlayerMenu.Instance.Close();
            }
            else
            {
                if (inWorldJournalPanel != null)
                    inWorldJournalPanel.SetActive(false);
                onScreenJournalPanel.SetActive(true);

                // Re-enabled by CloseJournal for non-VR rigs.
                HotkeyManager.Instance.DisableMenuHotkey();
            }

            if (activeJournal == null)
            {
                activeJournal = journals[0];
            }

            // The journal reloads on every open. Once loaded it comes from the RAM cache, which holds
            // the last saved or loaded JSON; otherwise it is fetched from the backend.
            LoadJournal();
        }

        /// <summary>
        /// Closes the media browser before saving. An image entry still waiting for a pick is
        /// deleted from the entry list first, so the save never contains an empty image entry.
        /// </summary>
        public void CloseJournal()
        {
            if (!IsOpen) return;
            
            CloseMediaBrowser();
            
            // Saving before the first load would overwrite the stored journal with the
            // placeholder, so it is skipped.
            if (initialLoadCompleted && activeJournal != null)
            {
                SaveJournal();
            }

            if (inWorldJournalPanel != null)
                inWorldJournalPanel.SetActive(false);
            onScreenJournalPanel.SetActive(false);

            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                // Pairs with DisableMenuHotkey in OpenJournal; VR rigs never disabled it.
                HotkeyManager.Instance.EnableMenuHotkey();
            }
        }

        /// <summary>
        /// Returns the pending request when JSON is sent and null when nothing is sent or saving is
        /// refused; DownloadPDF waits on the request before exporting.
        /// </summary>
        public PlatformRequest SaveJournal()
        {
            if (activeJournal == null)
            {
                Debug.LogError("No active journal to save");
                return null;
            }

            if (!initialLoadCompleted)
            {
                Debug.LogError("Journal not yet loaded, skipping save");
                return null;
            }
            
            // Prepare journal for serialization
            SerializableJournal serializable = new SerializableJournal();
            // The entry list is in insertion order, so it is next sorted by sibling index. For
            // example, an entry added with AddTextFieldBelow at index 1 is last in the list but is
            // saved second.
            serializable.title = activeJournal.title;

            // Sort entries in hierarchy order before saving
            activeJournal.entries.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));

            // Convert entries to serializable format
            foreach (var entry in activeJournal.entries)
            {
                var serializableEntry = new SerializableJournalEntry();

                // An entry of neither type is still written with null type and content, and
                // ProcessJournalJson skips it on load.
                if (entry is JournalTextField)
                {
                    serializableEntry.type = "text";
                    serializableEntry.content = (entry as JournalTextField).GetText();
                }
                else if (entry is JournalImageField)
                {
                    serializableEntry.type = "image";
                    serializableEntry.content = (entry as JournalImageField).GetImageID();
                }

                // One serialized item per entry, in hierarchy order.
                serializable.entries.Add(serializableEntry);
            }

            // Serialize to JSON
            string json = JsonUtility.ToJson(serializable, true);
            
            // The cache is updated before the request completes. If the save fails, the dirty flag
            // stays set, so the next SaveJournal sends this JSON again even when nothing changed.
            if (!string.Equals(cachedJournalJson, json) || journalModifiedSinceLastSave)
            {
                // The comparison is on raw strings. After a backend load the cache holds the
                // server's text, so JSON that means the same but is formatted differently still
                // counts as changed and is sent once.
                cachedJournalJson = json;
                journalModifiedSinceLastSave = true;
                
                // A null title is sent as "Journal", while the JSON keeps the null title.
                return SpacesPlatformClient.instance.UpdateEventJournal(msg => 
                {
                    Debug.Log("Journal saved to Spaces Platform");
                    journalModifiedSinceLastSave = false;
                }, errorMessage => 
                {
                    Debug.LogError($"Failed to save Journal to Spaces Platform: {errorMessage}");
                },activeJournal.title ?? "Journal",json);
            }
            
            Debug.Log("Journal content unchanged, skipping save");
            return null;
        }

        /// <summary>
        /// Uses the cache once a load has completed; otherwise it asks the backend, whose result
        /// goes to OnJournalLoadSuccess or OnJournalLoadFail.
        /// </summary>
        public void LoadJournal()
        {
            // The cache is used after a completed load, also while a save is pending or has failed,
            // as it holds the user's last edits. For example, reopening right after a save reuses
            // the saved JSON without a network call.
            if (initialLoadCompleted && !string.IsNullOrEmpty(cachedJournalJson))
            {
                Debug.Log("Using RAM cached journal (no changes since last save)");
                ProcessJournalJson(cachedJournalJson, "RAM Cache");
                return;
            }
            
            Debug.Log("Loading journal from backend API...");
            // Asynchronous: the entries stay as they are until one of the callbacks runs.
            SpacesPlatformClient.instance.GetEventJournal(OnJournalLoadSuccess, OnJournalLoadFail);
        }

        /// <summary>
        /// Rebuilds the journal from the server's JSON and makes it the new cache.
        /// </summary>
        private void OnJournalLoadSuccess(SpacesPlatformClient.ApiMessage apiMessage)
        {
            if (apiMessage != null && apiMessage.journal != null && apiMessage.journal.JSON != null)
            {
                Debug.Log("JOURNAL LOAD RECEIVED: " + apiMessage.journal.JSON);
            }
            // A null or empty journal counts as no journal: entries and cache stay unchanged,
            // loading is marked complete, and the first save creates the journal.
            if (apiMessage == null || apiMessage.journal == null || apiMessage.journal.JSON == null || apiMessage.journal.JSON == "")
            {
                Debug.Log("No journal found on the server");
                initialLoadCompleted = true;
                return;
            }
            
            string json = apiMessage.journal.JSON;
            
            cachedJournalJson = json;
            // The server copy now matches the cache, so any pending resend is dropped.
            journalModifiedSinceLastSave = false;
            
            ProcessJournalJson(json, "Backend API");
        }

        /// <summary>
        /// Falls back first to the cached JSON and then to Journal.json in persistentDataPath. If
        /// neither exists, initialLoadCompleted stays false, so saves stay blocked and the next
        /// open asks the backend again.
        /// </summary>
        private void OnJournalLoadFail(string errorMessage)
        {
            Debug.LogError($"Failed to load journal from API: {errorMessage}");
            
            if (!string.IsNullOrEmpty(cachedJournalJson))
            {
                Debug.Log("Falling back to RAM cached journal after API failure");
                ProcessJournalJson(cachedJournalJson, "RAM Cache (fallback)");
                return;
            }
            
            const string fileName = "Journal";
            string path = Application.persistentDataPath + "/" + fileName + ".json";
            
            if (File.Exists(path))
            {
                Debug.Log("Falling back to local journal file after API failure");
                LoadJournalFromLocalFile(path);
            }
        }

        /// <summary>
        /// Read errors are logged and swallowed, and the load is left incomplete.
        /// </summary>
        private void LoadJournalFromLocalFile(string filePath)
        {
            try
            {
                string json = File.ReadAllText(filePath);
                ProcessJournalJson(json, filePath);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Failed to load journal from local file: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces all current entries with those in the JSON; source is used only in log
        /// messages.
        /// </summary>
        private void ProcessJournalJson(string json, string source)
        {
            // Deserialize from JSON
            SerializableJournal serializable;
            // Parsing comes before the clear, so JSON that throws here leaves the current entries
            // untouched.
            try
            {
                serializable = JsonUtility.FromJson<SerializableJournal>(json);
                Debug.Log("Raw title field from deserialization: '" + serializable.title + "'");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Failed to parse journal JSON from {source}: {ex.Message}");
                return;
            }
            
            // Clear any existing entries
            foreach (var entry in activeJournal.entries)
            {
                // Destroy takes effect at the end of the frame, but the list is cleared at once,
                // so rebuilt entries are never mixed with the old ones in activeJournal.entries.
                Destroy(entry.gameObject);
            }
            activeJournal.entries.Clear();

            // Set title
            activeJournal.title = serializable.title;
            // Only the title field of the current mode is updated.
            if (inWorldMode)
            {
                inWorldTitleField.text = activeJournal.title;
            }
            else
            {
                titleField.text = activeJournal.title;
            }

            // Clear the pending images queue when loading a new journal
            pendingJournalImages.Clear();
            
            // Images queued by an earlier load are dropped, as their fields were destroyed above.
            isLoadingJournalImages = false;
            
            // Recreate entries
            for (int i = 0; i < serializable.entries.Count; i++)
            {
                // Entries are rebuilt in JSON order. Each one is placed just before the last
                // child, so saved entries e1, e2 come back as e1, e2.
                var entry = serializable.entries[i];
                if (entry.type == "text")
                {
                    // AddTextFieldOnTop appends the new field to activeJournal.entries, so the
                    // last item in the list is the field just created.
                    AddTextFieldOnTop();
                    var textField = activeJournal.entries[activeJournal.entries.Count - 1] as JournalTextField;
                    textField.SetText(entry.content);
                    
                    // Assigning the input text fires onValueChanged, which calls SetText again
                    // with the same value.
                    textField.GetComponentInChildren<TMP_InputField>(true).text = entry.content;
                }
                else if (entry.type == "image")
                {
                    // Built directly instead of through AddImageFieldOnTop, so the media browser
                    // does not open for loaded images.
                    GameObject imageEntry = Instantiate(journalImageEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
                    SetupSiblingIndex(imageEntry);
                    JournalEntry newEntry = imageEntry.GetComponent<JournalEntry>();
                    activeJournal.entries.Add(newEntry);
                    
                    JournalImageField imageField = newEntry as JournalImageField;
                    imageField.SetImageID(entry.content);
                    
                    // Queue the image for loading instead of loading immediately
                    string mediaId = entry.content;
                    
                    // For cached images, we can handle them immediately (no network request needed)
                    if (imageCache.ContainsKey(mediaId))
                    {
                        // A texture cached by an earlier load or pick is shown at once; only
                        // missing IDs go into the queue.
                        imageField.SetImage(imageCache[mediaId]);
                        Debug.Log($"Using cached image: {mediaId}");
                    }
                    else
                    {
                        pendingJournalImages.Enqueue(new KeyValuePair<string, JournalImageField>(mediaId, imageField));
                    }
                }
            }
            
            // One coroutine empties the queue; images queued after it starts are picked up by its
            // while loop.
            if (pendingJournalImages.Count > 0 && !isLoadingJournalImages)
            {
                StartCoroutine(ProcessJournalImageQueue());
            }
            
            // Set last, so a load that fails to parse leaves saving blocked.
            initialLoadCompleted = true;
            Debug.Log("Journal loaded from: " + source);
        }




        /// <summary>
        /// Downloads queued images one after another: each load is started as its own coroutine,
        /// and the loop waits for its success or failure callback before dequeuing the next.
        /// </summary>
        private IEnumerator ProcessJournalImageQueue()
        {
            isLoadingJournalImages = true;
            
            try
            {
                while (pendingJournalImages.Count > 0)
                {
                    var kvp = pendingJournalImages.Dequeue();
                    string mediaId = kvp.Key;
                    JournalImageField imageField = kvp.Value;
                    
                    // An ID queued twice is downloaded once; the second entry finds the texture
                    // the first one cached.
                    if (imageCache.ContainsKey(mediaId))
                    {
                        imageField.SetImage(imageCache[mediaId]);
                        Debug.Log($"Using cached image during processing: {mediaId}");
                        continue;
                    }
                    
                    Debug.Log($"Loading journal image: {mediaId}");
                    
                    bool loadCompleted = false;
                    
                    StartCoroutine(LoadImageContent(mediaId,
                        texture => {
                            imageField.SetImage(texture);
                            Debug.Log($"Successfully loaded journal image: {mediaId}");
                            loadCompleted = true;
                        },
                        () => {
                            Debug.LogWarning($"Failed to load journal image: {mediaId}");
                            // A failed image still ends the wait, so one bad ID does not stop the
                            // rest of the queue.
                            loadCompleted = true;
                        }));
                    
                    yield return new WaitUntil(() => loadCompleted);
                }
            }
            finally
            {
                // Runs when the loop ends or throws, so a later load can start a new consumer.
                isLoadingJournalImages = false;
            }
            
            Debug.Log("Finished loading all journal images");
        }

        // Method to switch between journals
        public void SwitchActiveJournal(int index)
        {
            // Out-of-range indexes are logged and the active journal is left unchanged.
            if (index >= 0 && index < journals.Count)
            {
                activeJournal = journals[index];
            }
            else
            {
                Debug.LogError("Invalid journal index");
            }
        }

        /// <summary>
        /// Adds an empty text entry just before the last child of the current content parent,
        /// refreshes that mode's scroll input handling, then registers the entry with the journal.
        /// </summary>
        public void AddTextFieldOnTop()
        {
            GameObject newEntry = Instantiate(journalTextEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            SetupSiblingIndex(newEntry);
            if (inWorldMode)
            {
                inWorldScrollRectInputManager.RefreshInputFields();
            }
            else
            {
                scrollRectInputManager.RefreshInputFields();
            }
            SetupNewEntry(newEntry);
        }

        /// <summary>
        /// Overload without parameters; it always opens the media browser for the new entry.
        /// </summary>
        public void AddImageFieldOnTop()
        {
            AddImageFieldOnTop(false);
        }
        
        /// <summary>
        /// Screenshots pass true, because their image ID comes from the screenshot and not from the
        /// browser.
        /// </summary>
        public JournalImageField AddImageFieldOnTop(bool isScreenShot = false)
        {
            GameObject newEntry = Instantiate(journalImageEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            SetupSiblingIndex(newEntry);
            SetupNewEntry(newEntry, !isScreenShot);
            return newEntry.GetComponent<JournalImageField>();
        }

        /// <summary>
        /// Passing null makes InsertScreenshotRoutine attach the image after the current last
        /// child.
        /// </summary>
        public void AddScreenshotOnTop()
        {
            if (insertScreenShotCoroutine == null)
            {
                insertScreenShotCoroutine = StartCoroutine(InsertScreenshotRoutine(null));
            }
            else
            {
                Debug.LogWarning("InsertScreenShot is already running");
            }
        }

        /// <summary>
        /// Moves the new object to just before the last child. Example: children A, B, C plus new D
        /// become A, B, D, C. A lone child stays at index 0.
        /// </summary>
        void SetupSiblingIndex(GameObject newEntryObject)
        {
            newEntryObject.transform.SetAsLastSibling();

            // If there are other entries, insert just below the first child (index 1) so it appears below title
            if (newEntryObject.transform.GetSiblingIndex() != 0)
            {
                newEntryObject.transform.SetSiblingIndex(newEntryObject.transform.GetSiblingIndex() - 1);
            }
        }

        /// <summary>
        /// Example: entryAbove at sibling index 2 puts the new text entry at 3, and the former
        /// index-3 child moves to 4.
        /// </summary>
        public void AddTextFieldBelow(JournalEntry entryAbove)
        {
            // The new entry goes right after entryAbove; everything after it shifts one place later.
            int index = entryAbove.transform.GetSiblingIndex() + 1;
            GameObject newEntry = Instantiate(journalTextEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            newEntry.transform.SetSiblingIndex(index);
            if (inWorldMode)
            {
                inWorldScrollRectInputManager.RefreshInputFields();
            }
            else
            {
                scrollRectInputManager.RefreshInputFields();
            }
            SetupNewEntry(newEntry);
        }

        /// <summary>
        /// Same placement as AddTextFieldBelow; screenshots pass true to keep the browser closed.
        /// </summary>
        public JournalImageField AddImageFieldBelow(JournalEntry entryAbove, bool isScreenShot = false)
        {
            int index = entryAbove.transform.GetSiblingIndex() + 1;
            GameObject newEntry = Instantiate(journalImageEntryPrefab, inWorldMode ? inWorldContentParent : contentParent);
            newEntry.transform.SetSiblingIndex(index);
            SetupNewEntry(newEntry, !isScreenShot);
            return newEntry.GetComponent<JournalImageField>();
        }

        /// <summary>
        /// Adds the entry to the active journal. Text entries get a listener that copies every edit
        /// into the model; image entries open the browser unless told not to.
        /// </summary>
        private void SetupNewEntry(GameObject newEntryObject, bool openMediaBrowserForImages = true)
        {
            JournalEntry newEntry = newEntryObject.GetComponent<JournalEntry>();
            activeJournal.entries.Add(newEntry);

            if (newEntry is JournalTextField)
            {
                // Without this listener GetText would not see typed text, and SaveJournal would
                // save stale content.
                newEntry.GetComponentInChildren<TMP_InputField>(true).onValueChanged.AddListener((text) =>
                {
                    (newEntry as JournalTextField).SetText(text);
                });
            }
            else if (newEntry is JournalImageField)
            {
                if (openMediaBrowserForImages)
                {
                    // Makes this field activeImageField, so the next pick or a browser close acts
                    // on it.
                    OpenMediaBrowser(newEntry as JournalImageField);
                }
            }
        }
        
        /// <summary>
        /// Applies the image to whichever field is active at the time of this call, also when a
        /// network load finishes later.
        /// </summary>
        public void SetImageContent(string mediaObjectID)
        {
            // Without an active field the pick is dropped.
            if (activeImageField == null)
            {
                Debug.LogError("No active image field to set image for");
                return;
            }
            
            // Check cache first for screenshots and newly inserted media
            if (imageCache.ContainsKey(mediaObjectID))
            {
                // Cache hits set the texture and the ID together in the same call.
                activeImageField.SetImage(imageCache[mediaObjectID]);
                activeImageField.SetImageID(mediaObjectID);
                Debug.Log($"Using cached image for SetImageContent: {mediaObjectID}");
                return;
            }

            // The ID is set at once, so closing the browser before the load finishes keeps the
            // entry, and the image goes to the field that was active when it was picked.
            JournalImageField imageField = activeImageField;
            // The field is kept in a local, so a later change of activeImageField does not
            // redirect this load.
            imageField.SetImageID(mediaObjectID);
            StartCoroutine(LoadImageContent(mediaObjectID,
                texture => {
                    // Checks the Unity null of the captured field, so a field destroyed while the
                    // download ran is skipped.
                    if (imageField == null) return;
                    imageField.SetImage(texture);
                    Debug.Log("Texture loaded successfully!");
                },
                () => {
                    
                    Debug.LogWarning("Failed to load texture!");
                }));
        }

        
        public void AddScreenshotBelow(JournalEntry entryAbove)
        {
            if (insertScreenShotCoroutine == null)
            {
                insertScreenShotCoroutine = StartCoroutine(InsertScreenshotRoutine(entryAbove));
            }
            else
            {
                Debug.LogWarning("InsertScreenShot is already running");
            }
        }

        /// <summary>
        /// The index is saved before closing, because OpenJournal reloads and can destroy and
        /// rebuild every entry, which leaves entryAbove useless. The same sibling index then points
        /// to the rebuilt entry.
        /// </summary>
        private IEnumerator InsertScreenshotRoutine(JournalEntry entryAbove)
        {
            int index = entryAbove != null ? entryAbove.transform.GetSiblingIndex() : -1;
            // Hides the journal during the screenshot and saves it, so the reload below shows the
            // same content.
            CloseJournal();
            string mediaObjectID = null;
            // Waits for the whole screenshot sequence; the callback gives the uploaded media ID,
            // or leaves null on failure.
            yield return StartCoroutine(ScreenshotController.instance.ScreenshotSequence(id => { mediaObjectID = id; }, false));
            OpenJournal();

            // Waits one frame so the Destroy calls from the reload have taken effect before the
            // children are read.
            yield return null;

            if (index < 0)
            {
                // For a null entryAbove the last child is used. If that child has no JournalEntry,
                // the image goes before it through AddImageFieldOnTop.
                index = (inWorldMode ? inWorldContentParent : contentParent).childCount - 1;
            }
            var previousEntry = (inWorldMode ? inWorldContentParent : contentParent).GetChild(index).GetComponent<JournalEntry>();

            if (previousEntry != null)
            {
                // Example: a saved index of 2 inserts the screenshot at 3.
                activeImageField = AddImageFieldBelow(previousEntry, true);
            }
            else
            {
                activeImageField = AddImageFieldOnTop(true);
            }

            if (mediaObjectID != null)
            {
                // A screenshot just taken is normally cached, so this often sets the image without
                // a download.
                SetImageContent(mediaObjectID);
            }
            else
            {
                // The new image field stays in the list without an ID.
                activeImageField = null;
                Debug.LogError("Failed to get screenshot media ID");
            }

            // Only reached when the routine runs to the end; cleared so the next screenshot can
            // start.
            insertScreenShotCoroutine = null;
        }

        /// <summary>
        /// Callers inside CloseMediaBrowser pass false: that method deletes before clearing
        /// activeImageField, so closing the browser again from here would repeat the delete.
        /// </summary>
        public void DeleteEntry(JournalEntry entry, bool closeMediaBrowser = true)
        {
            if (closeMediaBrowser)
            {
                CloseMediaBrowser();
            }

            // Remove from journal's entries list
            activeJournal.entries.Remove(entry);

            // Removal takes effect in the list at once, but Destroy only at the end of the frame.
            if (entry is JournalTextField)
            {
                entry.GetComponentInChildren<TMP_InputField>().onValueChanged.RemoveListener((text) =>
                {
                    (entry as JournalTextField).SetText(text);
                });
            }

            // Destroy the UI object
            Destroy(entry.gameObject);
        }

        /// <summary>
        /// Updates the model only; the title field is written by the callers or the XR keyboard
        /// listeners.
        /// </summary>
        public void SetTitle(string title)
        {
            if (activeJournal != null)
            {
                activeJournal.title = title;
            }
            else
            {
                Debug.LogError("No active journal to set title for");
            }
        }

        /// <summary>
        /// The parameter shares its name with the field, so this.activeImageField sets the field
        /// that SetImageContent and CloseMediaBrowser read.
        /// </summary>
        private void OpenMediaBrowser(JournalImageField activeImageField)
        {
            this.activeImageField=activeImageField;

            GameObject mediaBrowserToUse = inWorldMode ? inWorldMediaBrowser : mediaBrowser;
            mediaBrowserToUse.SetActive(true);
            
            var filter = new MediaController.MediaType[]{MediaController.MediaType.jpg,MediaController.MediaType.png}; 
            MediaListFilter filterToUse = inWorldMode ? inWorldMediaFilter : mediaFilter;
            filterToUse.SetFilterValue(filter);

            // Hotkeys and rig control stay off while the browser is open; CloseMediaBrowser turns
            // them back on.
            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                HotkeyManager.Instance.DisableHotkeysAndRig();
            }
        }

        public void CloseMediaBrowser()
        {
            GameObject mediaBrowserToUse = inWorldMode ? inWorldMediaBrowser : mediaBrowser;
            // Returns when the browser is already hidden, so callers such as Start and
            // CloseJournal can call this without checking.
            if (!mediaBrowserToUse.activeInHierarchy) return;


            if (activeImageField != null)
            {
                // Example: the user adds an image entry and then closes the browser without
                // choosing anything. The ID is empty, so the entry is removed.
                if (activeImageField.GetImageID()==null || activeImageField.GetImageID()=="")
                {
                    // user has not selected an image to remove the entry
                    DeleteEntry(activeImageField, false);
                    
                }
            }

            activeImageField = null;
            mediaBrowserToUse.SetActive(false);

            // Undoes DisableHotkeysAndRig from OpenMediaBrowser for non-VR rigs.
            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                HotkeyManager.Instance.EnableHotkeysAndRig();
            }
        }

        // Cache for loaded images by media ID
        private Dictionary<string, Texture2D> imageCache = new Dictionary<string, Texture2D>();
        
        /// <summary>
        /// Gets a texture for a media ID in two steps, first asking the platform for the file URL
        /// and then downloading it. A successful download is stored in imageCache, which this class
        /// owns, and cache hits return at once without a request.
        /// </summary>
        public IEnumerator LoadImageContent(string mediaObjectID, System.Action<Texture2D> CallbackOnSuccess, System.Action CallbackOnFail)
        {
            // Check if texture is already in cache
            if (imageCache.TryGetValue(mediaObjectID, out var cachedTexture))
            {
                Debug.Log($"Using cached texture for: {mediaObjectID}");
                CallbackOnSuccess?.Invoke(cachedTexture);
                yield break;
            }
            
            Debug.Log($"Starting to load image: {mediaObjectID}");
            
            string url = null;
            // No error callback is given, so a failed lookup leaves url null and is handled below.
            var urlRequest = SpacesPlatformClient.instance.GetMediaURL(
                message => {
                    url = message.media_file_url;
                }, null, mediaObjectID);
          
            // Waits on the request itself, so the success callback has run before url is read.
            yield return new WaitUntil(() => urlRequest.isDone);
            
            if (url == null)
            {
                Debug.LogWarning($"Failed to retrieve backend URL for media object: {mediaObjectID}");
                CallbackOnFail.Invoke();
                yield break;
            }
            
            bool isDone = false;
            Texture2D result = null;
            // The task is polled through isDone instead of awaited, so this coroutine can keep
            // yielding WaitUntil.
            MediaController.GetRemoteTexture(url)
                .ContinueWith(texture => {
                    isDone = true;
                    result = texture;
            });
            
            yield return new WaitUntil(() => isDone);
            
            if (result != null)
            {
                // Cache the loaded texture
                imageCache[mediaObjectID] = result;
                // Only non-null textures are cached, so a failed ID is requested again next time.
                CallbackOnSuccess?.Invoke(result);
            }
            else
            {
                Debug.LogError("Failed to load texture: Task completed but no result or error was returned");
                CallbackOnFail?.Invoke();
            }
        }
        
        /// <summary>
        /// Destroys every cached texture; image fields showing one of them lose their texture.
        /// </summary>
        public void ClearImageCache()
        {
            // Destroy all cached textures properly
            foreach (var texture in imageCache.Values)
            {
                Destroy(texture);
            }
            imageCache.Clear();
            Debug.Log("Image cache cleared");
        }

        // Platform-specific keyboard handlers for journal
        public void OnTextFieldFocusStart(JournalTextField textField)
        {
            // Non-VR rigs only disable hotkeys and rig control. VR rigs open the shared XR
            // keyboard, fill it with the field's text and placeholder, and attach listeners that
            // OnTextFieldFocusEnd removes.
            JournalMenuInteraction.CloseAllMenus();

            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                HotkeyManager.Instance.DisableHotkeysAndRig();
                return;
            }

            // XR keyboard handling
            if (textField == null) return;
            if (xrKeyboard == null) return;

            // Disabled input fields get no keyboard.
            var inputField = textField.GetComponentInChildren<TMP_InputField>();
            if (!inputField.enabled) return;
            if (textField == null) 
            {
                return;
            }
            
            xrKeyboard.gameObject.SetActive(true);
            xrKeyboard.PlaceholderText = inputField.placeholder.GetComponent<TextMeshProUGUI>().text;
            xrKeyboard.Text = inputField.text;
            
            // Update only the text input field, not the screen keyboard field
            xrKeyboard.OnConfirm.AddListener((s) => textField.SetText(s));
            xrKeyboard.OnConfirm.AddListener((s) => inputField.text = s);
            // Each key press writes the keyboard's Text plus the first label of the pressed key to
            // the model and to the input field.
            xrKeyboard.OnKeyPress.AddListener((a, b, c) => textField.SetText(xrKeyboard.Text + a.Config.Labels[0]));
            xrKeyboard.OnKeyPress.AddListener((a, b, c) => inputField.text = xrKeyboard.Text + a.Config.Labels[0]);
            
        }

        public void OnTextFieldFocusEnd(JournalTextField textField)
        {
            // While the media browser is open nothing is re-enabled, as that browser's close
            // handles the hotkeys.
            if ((inWorldMode ? inWorldMediaBrowser : mediaBrowser).activeInHierarchy) return;
            if (textField == null) return;

            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                HotkeyManager.Instance.EnableHotkeysAndRig();
                return;
            }
            
            // RemoveAllListeners also removes listeners added by anything else, so focus start
            // must run again before the next use.
            xrKeyboard.OnConfirm.RemoveAllListeners();
            xrKeyboard.OnKeyPress.RemoveAllListeners();

            xrKeyboard.gameObject.SetActive(false);
            
        }

        // XR-specific methods for title field
        public void OnXRTitleFieldFocusStart()
        {
            // Title field of the in-world panel only; non-VR rigs edit the title without the XR
            // keyboard.
            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                return;
            }

            xrKeyboard.gameObject.SetActive(true);
            xrKeyboard.PlaceholderText = inWorldTitleField.placeholder.GetComponent<TextMeshProUGUI>().text;
            xrKeyboard.Text = inWorldTitleField.text;
            
            // Set up title-specific event listeners
            xrKeyboard.OnConfirm.AddListener(s => SetTitle(s));
            xrKeyboard.OnConfirm.AddListener(s => inWorldTitleField.text = s);
            // Keeps the model title and the visible field in step on every key, like the text
            // entry listeners.
            xrKeyboard.OnKeyPress.AddListener((a, b, c) => SetTitle(xrKeyboard.Text + a.Config.Labels[0]));
            xrKeyboard.OnKeyPress.AddListener((a, b, c) => inWorldTitleField.text = xrKeyboard.Text + a.Config.Labels[0]);
        }

        /// <summary>
        /// Mirrors OnTextFieldFocusEnd: removes the title listeners and hides the keyboard.
        /// </summary>
        public void OnXRTitleFieldFocusEnd()
        {
            if (rigManager.CurrentRigType != SpacesPlayerRigType.VR)
            {
                return;
            }
            
            xrKeyboard.OnConfirm.RemoveAllListeners();
            xrKeyboard.OnKeyPress.RemoveAllListeners();

            xrKeyboard.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Saves first and waits for that request, so the export includes the latest edits. Then it
        /// downloads the PDF, takes the file name from the response header and writes the bytes
        /// where the user chooses.
        /// </summary>
        public async void DownloadPDF()
        {
            Debug.Log("<color=red>Download PDF</color>");

            var saveRequest = SaveJournal();

            // A null request means nothing was sent, so there is nothing to wait for.
            if(saveRequest != null)
                await UniTask.WaitUntil(() => saveRequest.isDone);

            var fetchRequest = SpacesPlatformClient.instance.GetEventJournalExport(error => {
                Debug.LogError("Error downloading Journal PDF: " + error);
            });

            await UniTask.WaitUntil(() => fetchRequest.isDone);

            if (fetchRequest.result == UnityWebRequest.Result.Success)
            {
                byte[] pdfBytes = fetchRequest.webRequest.downloadHandler.data;

                string contentDisposition = fetchRequest.webRequest.GetResponseHeader("Content-Disposition");

                Debug.Log("Fetched Journal PDF, content_disposition: " + contentDisposition);

                // Example: attachment; filename="Notes.pdf" splits on ';', the part starting with
                // filename= splits on '=', and after removing quotes and trimming the name is
                // Notes.pdf.
                string fileName = contentDisposition.Split(';').ToList().Find(part => part.Trim().StartsWith("filename=")).Split('=')[1].Replace("\"", "").Trim();

                Debug.Log("Fetched Journal PDF, filename: " + fileName);

                string path = await GetSaveFilePath(fileName);

                // An empty path, as when the dialog is cancelled, writes nothing.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                System.IO.File.WriteAllBytes(path, pdfBytes);
            }

        }

        /// <summary>
        /// Opens the save dialog through a thread-pool task and returns the chosen path. A null or
        /// empty name defaults to "document", and the filter offers only pdf files.
        /// </summary>
        private async UniTask<string> GetSaveFilePath(string name)
        {
            return await UniTask.RunOnThreadPool(() =>
            {
                var extensions = new[] {
                new ExtensionFilter("PDF Files", "pdf"),
            };

                return StandaloneFileBrowser.SaveFilePanel("SavePDF", "", name != null && name != "" ? name : "document", extensions);
            });
        }

    }
}
