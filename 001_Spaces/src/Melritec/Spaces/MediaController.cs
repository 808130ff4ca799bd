/*
 * Loads, spawns, uploads and downloads the media objects of a shared workspace and drives the
 * loading popup that reports their progress. Workspace objects are spawned through the network
 * runner when one is running, with their saved properties applied before the spawn completes, or
 * instantiated locally when none is. Their content is then fetched: a media URL is requested from
 * the platform client, and the file is loaded either as a texture on an image quad or as a glTF
 * model. Uploads read a file or take dropped bytes, create a media object on the platform, and
 * generate a thumbnail for models. A `isSelecting` flag is shared between the native file panels
 * and the upload button, and a cache of localized strings, refreshed on locale change, feeds every
 * popup text.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Fusion;
using GLTFast;
using Newtonsoft.Json;
using Battlehub.RTCommon;
using UnityEngine.Networking;
using Pritatec;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization;
using Cysharp.Threading.Tasks;
using Spaces;
using Spaces.Fusion;
using Melritec.Spaces.Platform;

namespace Melritec.Spaces
{
    /// <summary>
    /// Scene singleton; static helpers like `LimitMediaObjectSize` read `Instance`, so one instance
    /// must have run `Awake` before they are called.
    /// </summary>
    public class MediaController : MonoBehaviour
    {
        /// <summary>
        /// Values are single bits (other=1, glb=2, png=4, jpg=8, pdf=16), so values can be
        /// combined, e.g. `other | glb` is 3, and they are serialized as integers.
        /// </summary>
        [Serializable]
        [Flags]
        [JsonConverter(typeof(EnumAsIntConverter))]
        public enum MediaType
        {
            other = 1 << 0,
            glb = 1 << 1,
            png = 1 << 2,
            jpg = 1 << 3,
            pdf = 1 << 4
        }

        /// <summary>
        /// Set by the first instance to run `Awake`; any later instance destroys its own
        /// GameObject.
        /// </summary>
        public static MediaController Instance;

        private string mediumURL = string.Empty;

        public Button uploadButton = null;
        public TMP_Text MessageText = null;

        private NetworkRunner runner;

        public GameObject loadingPopup;
        public TMP_Text loadingMessageText;
        public TMP_Text loadingAssetText;
        public TMP_Text loadingHeadlineText;
        public UnityEngine.Object activeMedium;

        /// <summary>
        /// True while a native file panel is open; `OnButtonUpload` returns early while it is set,
        /// so a second panel cannot be opened over the first.
        /// </summary>
        private bool isSelecting = false;

        public static Dictionary<string, string> gltfLinks = null;

        public GameObject mediumPrefab;
        public GameObject imagePrefab;

        private ThumbnailCreator thumbnailCreator;


        // maximum allowed file size in MB
        public uint maxFileSizeInMB = 5;

        // normalized size multiplied with scale multiplier divisor
        public float mediaLimitDivisor = 0.4f;


        [Header("Localization")]

        // *** Localized strings ***
        
        public LocalizedString localized_Downloading;
        public LocalizedString localized_PDFDocument;
        public LocalizedString localized_PreparingDownload;
        public LocalizedString localized_FetchingFile;
        public LocalizedString localized_DownloadComplete;
        public LocalizedString localized_FileSavedSuccessfully;
        public LocalizedString localized_PDFOpenedInNewTab;
        public LocalizedString localized_SavePDF;
        public LocalizedString localized_MaxUploadSizeExceeded;
        public LocalizedString localized_Uploading;
        public LocalizedString localized_Processing;
        public LocalizedString localized_FinishedUploading;
        public LocalizedString localized_ThumbnailCreation;
        public LocalizedString localized_UploadFailure;

        // Dictionary to hold translations (Key: string name, Value: localized string)
        private Dictionary<string, string> localizedValues = new Dictionary<string, string>();

        /// <summary>
        /// Also keeps the upload button's interactability in step with the player rig type, and
        /// wires the button to `OnButtonUpload`.
        /// </summary>
        public void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }

            // whether VR or desktop mode is set, enable or disable the upload button:
            //     vr: button is not interactable
            //     desktop: button is interactable
            SpacesRigManager.Instance.rigChanged += OnPlayerRigChanged;

            // check if player already has initialized
            if (SpacesRigManager.Instance.CurrentRig != null)
            {
                // The rig may already exist before this subscription, in which case no change
                // event would arrive, so the handler is run once by hand; it ignores its arguments
                // and reads the current rig type itself.
                OnPlayerRigChanged(null, null);
            }

            uploadButton.onClick.AddListener(OnButtonUpload);
        }

        /// <summary>
        /// The rig manager may already be gone during scene teardown, hence the null check before
        /// unsubscribing.
        /// </summary>
        public void OnDestroy()
        {
            if (SpacesRigManager.Instance != null)
            {
                SpacesRigManager.Instance.rigChanged -= OnPlayerRigChanged;
            }
        }

        /// <summary>
        /// Caches each localized string under its field name without the `localized_` prefix, so
        /// lookups from coroutines and file-panel threads are plain dictionary reads.
        /// </summary>
        private void StoreLocalizedStrings()
        {
            localizedValues["Downloading"] = localized_Downloading.GetLocalizedString();
            localizedValues["PDFDocument"] = localized_PDFDocument.GetLocalizedString();
            localizedValues["PreparingDownload"] = localized_PreparingDownload.GetLocalizedString();
            localizedValues["FetchingFile"] = localized_FetchingFile.GetLocalizedString();
            localizedValues["DownloadComplete"] = localized_DownloadComplete.GetLocalizedString();
            localizedValues["FileSavedSuccessfully"] = localized_FileSavedSuccessfully.GetLocalizedString();
            localizedValues["PDFOpenedInNewTab"] = localized_PDFOpenedInNewTab.GetLocalizedString();
            localizedValues["SavePDF"] = localized_SavePDF.GetLocalizedString();
            localizedValues["MaxUploadSizeExceeded"] = localized_MaxUploadSizeExceeded.GetLocalizedString();
            localizedValues["Uploading"] = localized_Uploading.GetLocalizedString();
            localizedValues["Processing"] = localized_Processing.GetLocalizedString();
            localizedValues["FinishedUploading"] = localized_FinishedUploading.GetLocalizedString();
            localizedValues["ThumbnailCreation"] = localized_ThumbnailCreation.GetLocalizedString();
            localizedValues["UploadFailure"] = localized_UploadFailure.GetLocalizedString();
        }

        /// <summary>
        /// Until `StoreLocalizedStrings` has run, every lookup misses, logs a warning and returns
        /// the key, so popups show e.g. "Uploading" instead of a translation.
        /// </summary>
        private string GetLocalizedValue(string key) {
            if (localizedValues.TryGetValue(key, out var value)) {
                return value;
            }
            Debug.LogWarning($"Localized string for key '{key}' not found.");
            return key; // Fallback to the key itself if not found
        }

        /// <summary>
        /// VR rigs disable the upload button and any other rig type enables it.
        /// </summary>
        private void OnPlayerRigChanged(object sender, SpacesRigManagerBase.RigChangedEventArgs e)
        {
            if (SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR)
            {
                OnSwitchToVR();
            }
            else
            {
                OnSwitchToDesktop();
            }
        }

        private void OnSwitchToVR()
        {
            // disable upload button, since we are in vr mode
            uploadButton.interactable = false;
        }

        private void OnSwitchToDesktop()
        {
            // enable upload button again, since we are in desktop mode
            uploadButton.interactable = true;
        }

        /// <summary>
        /// Runner and thumbnail creator are looked up once here; `DestroyModifiableObject` and
        /// `CreateWorkspaceObject` search again if the runner is still missing.
        /// </summary>
        private void Start()
        {
            runner = FindObjectOfType<NetworkRunner>();
            thumbnailCreator = FindObjectOfType<ThumbnailCreator>();

            // Strings are only cached when a locale is already selected; otherwise the cache is
            // first filled by the locale-changed handler subscribed below.
            if (LocalizationSettings.SelectedLocale != null) {
                StoreLocalizedStrings();
            }

            // Subscribe to locale change event
            LocalizationSettings.SelectedLocaleChanged += (locale) => StoreLocalizedStrings();
        }


        /// <summary>
        /// Offline, the component is destroyed directly; online, the network object is only
        /// despawned once this client holds state authority over it.
        /// </summary>
        public async void DestroyModifiableObject(ModifiableObject modifiableObject)
        {
            if (!runner)
            {
                runner = FindObjectOfType<NetworkRunner>();
            }

            // protect destroy from errors in editor mode
            if (runner == null || runner.IsShutdown)
            {
                Destroy(modifiableObject);
                return;
            }

            NetworkObject netObject = modifiableObject.GetComponent<NetworkObject>();

            // Waits for state authority with an 8f limit; afterwards `HasStateAuthority` decides
            // whether the despawn happens or an error is logged.
            await netObject.WaitForStateAuthority(8f);

            if (netObject.HasStateAuthority)
            {
                // The runtime editor selection is emptied before the despawn so it holds no
                // reference to the object being removed.
                IRuntimeSelection selection = IOC.Resolve<IRTE>().Selection;
                selection.objects = new UnityEngine.Object[] { };
                runner.Despawn(netObject);
            }
            else
            {
                Debug.LogError("Trying to delete but failed to get StateAuthority!", modifiableObject);
            }
        }


        #region common MediaManager (Workspace- and Media Center) stuff

        /// <summary>
        /// A null or empty identifier starts nothing, so no popup appears.
        /// </summary>
        public void DownloadPDF(string identifier, string name)
        {
            if (string.IsNullOrEmpty(identifier))
                return;

            StartCoroutine(DownloadPDFRoutine(identifier, name));
        }

        /// <summary>
        /// Two steps: a coroutine polls the platform request for the file URL, then hands the URL
        /// to the async download, which owns the popup from there on.
        /// </summary>
        private IEnumerator DownloadPDFRoutine(string identifier, string name)
        {
            ShowLoadMessage(GetLocalizedValue("Downloading"), GetLocalizedValue("PDFDocument"), GetLocalizedValue("PreparingDownload"));

            string url = null;
            Platform.ServerCommunicationCore.PlatformRequest urlRequest = SpacesPlatformClient.instance.GetMediaURL(
                msg => { url = msg.media_file_url; }, null, identifier);

            // `url` is only set by the success callback, so it stays null when the request fails
            // and the routine stops below.
            yield return new WaitUntil(() => urlRequest.isDone);

            if (url == null)
            {
                Debug.LogWarning("Failed to retrieve backend URL for PDF download.");
                HideLoadMessage();
                yield break;
            }

            // The download continues on its own; this coroutine ends as soon as it has been
            // started.
            DownloadPDFToFileSystem(url, name);
        }

        /// <summary>
        /// Fetches the whole file into memory, asks for a save path, writes the bytes and shows a
        /// completion message for 2000 ms; a failed request or a cancelled panel hides the popup
        /// without writing.
        /// </summary>
        private async UniTask DownloadPDFToFileSystem(string url, string name)
        {
            using UnityWebRequest www = UnityWebRequest.Get(url);
            ShowLoadMessage(GetLocalizedValue("Downloading"), GetLocalizedValue("PDFDocument"), GetLocalizedValue("FetchingFile"));
            await www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"Error downloading PDF: {www.error}");
                HideLoadMessage();
                return;
            }

            byte[] dataBuffer = www.downloadHandler.data;

            // Blocks the upload button while the save panel is open, the same guard `GetFilePaths`
            // uses.
            isSelecting = true;
            string savePath = await GetSaveFilePath(name);
            isSelecting = false;
            if (string.IsNullOrEmpty(savePath))
            {
                HideLoadMessage();
                return;
            }
            File.WriteAllBytes(savePath, dataBuffer);

            ShowLoadMessage(GetLocalizedValue("DownloadComplete"), GetLocalizedValue("PDFDocument"), GetLocalizedValue("FileSavedSuccessfully"));
            await UniTask.Delay(2000);
            HideLoadMessage();

            // clear memory
            dataBuffer = null;
        }

        /// <summary>
        /// Runs the save panel on a thread-pool thread and returns its result; callers treat a null
        /// or empty path as cancellation.
        /// </summary>
        public async UniTask<string> GetSaveFilePath(string name)
        {
            return await UniTask.RunOnThreadPool(() =>
            {
                var extensions = new[] { new SFB.ExtensionFilter("PDF Files", "pdf") };
                // A null or empty name falls back to the default file name "document"; only the
                // PDF filter is offered.
                return SFB.StandaloneFileBrowser.SaveFilePanel(GetLocalizedValue("SavePDF"), "", name == null || name == "" ? "document" : name, extensions);
            });
        }

        // creates objects created by built-in media manager and restores their properties
        public void CreateWorkspaceObject(WorkspaceObjectProperties props, bool isRestoredFromSave = false)
        {
            // Chooses a prefab from `props.type`: media objects by medium type, drawings and
            // sticky notes by fixed resource paths, built-ins by name; an unmatched type leaves
            // the prefab null and aborts.
            Debug.Log("MediaController.CreateBuiltinMedium: " + props.name);
           
            GameObject prefab = null;

            switch (props.type)
            {
                case WorkspaceObject.WorkspaceObjectType.MediaObject:
                    prefab = GetMediumPrefab(props.mediumType);
                    break;

                case WorkspaceObject.WorkspaceObjectType.DrawLine2D:
                    prefab = Resources.Load<GameObject>("Drawing/2D Draw");
                    break;

                case WorkspaceObject.WorkspaceObjectType.DrawLine3D:
                    prefab = Resources.Load<GameObject>("Drawing/3D Draw");
                    break;

                case WorkspaceObject.WorkspaceObjectType.StickyNote:
                    prefab = Resources.Load<GameObject>("MediaCenter/InteractiveMedia/StickyNote");
                    break;

                case WorkspaceObject.WorkspaceObjectType.BuiltIn:
                    prefab = GetPrefabFromResourcePath(props.name);
                    break;
            }

            if (prefab == null)
            {
                Debug.LogErrorFormat("Prefab <color=#FF0000>" + props.name + "</color> not found, abort");
                return;
            }

            GameObject gameObj = null;

            // The runner reference may be stale or unset when this is called before `Start` or
            // after a scene change, so it is searched again here.
            if (!runner)
            {
                runner = FindObjectOfType<NetworkRunner>();
            }

            // protect spawn from errors in editor mode
            if (runner == null || runner.IsShutdown)
            {
                gameObj = Instantiate(prefab, props.position, props.rotation);
            }
            else
            {
                // The initializer runs in the before-spawn callback, so the replicated properties
                // are already set when the object first appears; the locally instantiated branch
                // above does not run it.
                NetworkObject NO = runner.Spawn(prefab, props.position, props.rotation, null, (runner, networkObject) =>
                {
                    // callback is NetworkRunner.OnBeforeSpawned, runs before the object is spawned
                    InitializeWorkspaceObjectFromProperties(networkObject, props, isRestoredFromSave);
                }
                );

                if (NO != null)
                {
                    gameObj = NO.gameObject;
                }
            }

            if (gameObj == null)
            {
                Debug.LogError("Error creating object " + props.name);
                return;
            }
            Debug.Log("created object " + props.name + " successfully", gameObj);
        }

        /// <summary>
        /// Copies saved properties onto the `WorkspaceObject` and related components; objects
        /// without a `WorkspaceObject` are left untouched.
        /// </summary>
        private void InitializeWorkspaceObjectFromProperties(NetworkObject parentObject, WorkspaceObjectProperties props, bool isRestoredFromSave = false)
        {
            Debug.Log("InitializeWorkspaceObjectFromProperties");

            WorkspaceObject workspaceObject = parentObject.GetComponent<WorkspaceObject>();

            if (workspaceObject == null)
            {
                Debug.LogWarning("Missing WorkspaceObject component on parentObj!");
                return;
            }

            // Restored objects are flagged as persisted, which `LoadGLTF` later uses to keep their
            // saved scale.
            workspaceObject.isPersisted = isRestoredFromSave;
            workspaceObject.workspaceObjectName = props.name == null ? "Default" : props.name;
            workspaceObject.mediaObjectId = (props.identifier == null ? "" : props.identifier);
            // A medium type of 0 means none was stored, so it defaults to glb, e.g. old saves
            // without the field load as models.
            workspaceObject.mediaObjectType = props.mediumType == 0 ? MediaType.glb : props.mediumType;
            // An id of 0 means the object is new, so a fresh unique id is drawn; any other id is
            // kept so saved references stay valid.
            workspaceObject.workspaceObjectId = (props.id == 0) ? WorkspaceController.Instance.GetNewUniqueId() : props.id;

            bool isInteractable = props.isInteractable;
            parentObject.GetComponent<ModifiableObject>()?.InteractabilityChanged(isInteractable);
            workspaceObject.mediumIsInteractable = isInteractable;

            workspaceObject.mediaObjectScale = props.scale;
            workspaceObject.color = props.color;
            workspaceObject.hasColorProperty = props.hasColorProperty;
            workspaceObject.mediaWallActivationRadius = props.activationRadius;
            workspaceObject.mediaWallImageIds = props.mediaWallImageIds;
            workspaceObject.mediaWallURLs = props.mediaWallURLs;
            workspaceObject.portalWSIdentifier = props.portalWSIdentifier;
            workspaceObject.portalTitle = props.portalTitle;
            workspaceObject.portalAllowPublicAccess = props.portalAllowPublicAccess;
            workspaceObject.textFieldContent = props.textFieldContent;
            workspaceObject.link = props.link;

            // apply persistent transforms
            parentObject.transform.localScale = props.scale;

            // Grabbing follows the same interactability flag as the modifiable object.
            if (parentObject.TryGetComponent(out Grabbable grabbable))
            {
                grabbable.IsInteractable = props.isInteractable;
            }

            // mediacontent specific custom handling
            if (props.type == WorkspaceObject.WorkspaceObjectType.StickyNote)
            {
                if (parentObject.TryGetComponent(out StickyNote stickyNote))
                {
                    RestoreNote(stickyNote, props.noteProperties);
                }
            }

            if (props.type == WorkspaceObject.WorkspaceObjectType.DrawLine2D || props.type == WorkspaceObject.WorkspaceObjectType.DrawLine3D)
            {
                if (parentObject.TryGetComponent(out Draw draw))
                {
                    DrawController.RestoreDraw(draw, props.drawProperties);
                }
            }
        }

        /// <summary>
        /// The note fields must be set before `Restore` is called, since it is called last; the
        /// size is cast from the stored value to `uint`.
        /// </summary>
        public static void RestoreNote(StickyNote note, StickyNoteProperties noteProperties)
        {
            note.noteText = noteProperties.text;
            note.noteColor = noteProperties.color;
            note.noteSize = (uint)noteProperties.size;
            note.Restore();
        }

        /// <summary>
        /// Shows the popup and overwrites all three texts; upload loops call this every frame to
        /// refresh the progress text.
        /// </summary>
        public void ShowLoadMessage(string headline, string assetName, string msg)
        {
            loadingPopup.SetActive(true);
            loadingHeadlineText.text = headline;
            loadingAssetText.text = assetName;
            loadingMessageText.text = msg;
        }

        public void HideLoadMessage()
        {
            loadingPopup.SetActive(false);
        }

        // reconstructs media content on dedicated WorkspaceObject prefab instance
        private static async void LoadGLTF(WorkspaceObject rootObject, string url, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            // Adds a glTF loader to the existing root, so the model is built under the prefab
            // instance and keeps its network identity.
            ModifiableObject modObject = rootObject.GetComponent<ModifiableObject>();
            WorkspaceObjectProperties properties = rootObject.GetProperties();

            // add GLTF Asset component to read glb file
            GltfAsset gltfAsset = rootObject.gameObject.AddComponent<GltfAsset>();
            // Startup loading is turned off so the model is only loaded through the explicit
            // `Load(url)` call below.
            gltfAsset.LoadOnStartup = false;
            gltfAsset.Url = url;

            var success = await gltfAsset.Load(url);
            if (!success)
            {
                Debug.LogError("Loading of object failed, abort!", rootObject);
                CallbackOnFail?.Invoke();
                return;
            }

            // normalize scale of media object to size it appropriately
            if (rootObject.Object.HasStateAuthority)
            {
                // Only the state-authority client resizes, and only objects not restored from a
                // save, so saved scales survive reloads and the resize is not applied by several
                // clients.
                if (!rootObject.isPersisted)
                { 
                    // only resize if it's not restored from a save
                    LimitMediaObjectSize(rootObject.gameObject);
                }
            }

            modObject.ListEntry.SetName(properties.name);

            CallbackOnSuccess?.Invoke();
        }

        /// <summary>
        /// Downloads the texture, assigns it to every mesh renderer under the root and scales each
        /// renderer to the image aspect ratio; returns false and calls the fail callback if the
        /// texture is null.
        /// </summary>
        private static async UniTask<bool> LoadImage(WorkspaceObject rootObject, string url, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            ModifiableObject modObject = rootObject.GetComponent<ModifiableObject>();
            WorkspaceObjectProperties properties = rootObject.GetProperties();

            Texture2D tex = await GetRemoteTexture(url);
            if (tex == null)
            {
                Debug.LogError("Loading of image failed, abort!", rootObject);
                CallbackOnFail?.Invoke();
                return false;
            }

            MeshRenderer[] meshRenderers = rootObject.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer meshRenderer in meshRenderers)
            {
                meshRenderer.material.mainTexture = tex;

                // Height is fixed at 1 and width follows the aspect ratio, e.g. a 1920×1080 image
                // gives width 1.78, height 1; the renderer's z scale is kept.
                float aspectRatio = (float)tex.width / (float)tex.height;
                float normalizedHeight = 1f;
                float normalizedWidth = normalizedHeight * aspectRatio;
                meshRenderer.transform.localScale = new Vector3(normalizedWidth, normalizedHeight, meshRenderer.transform.localScale.z);
            }

            modObject.ListEntry.SetName(properties.name);
            CallbackOnSuccess?.Invoke();

            return true;
        }

        /// <summary>
        /// Returns null on connection or protocol errors, otherwise the decoded texture.
        /// </summary>
        public static async UniTask<Texture2D> GetRemoteTexture(string url)
        {
            using var www = UnityWebRequestTexture.GetTexture(url);

            var asyncOp = www.SendWebRequest();

            // Polls the request about every 33 ms (1000 / 30 in integer division) until it
            // finishes.
            while (asyncOp.isDone == false)
                await UniTask.Delay(1000 / 30); // 30hz

            if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.Log(www.error + ", URL:" + www.url);
                return null;
            }

            return DownloadHandlerTexture.GetContent(www);
        }

        // inits content for mediatypes (glb, png, jpg) for WorkspaceObjects
        public void LoadMediaContentForWorkspaceObject(WorkspaceObject workspaceObject, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            // Runs as a coroutine on this component, so loading stops if this GameObject is
            // disabled or destroyed.
            StartCoroutine(LoadMediaContentForWorkspaceObjectRoutine(workspaceObject, CallbackOnSuccess, CallbackOnFail));
        }

        /// <summary>
        /// Resolves the media URL from the object's media id, then dispatches on `mediaObjectType`
        /// to the image or glTF loader; a failed URL lookup calls the fail callback.
        /// </summary>
        public IEnumerator LoadMediaContentForWorkspaceObjectRoutine(WorkspaceObject workspaceObject, Action CallbackOnSuccess = null, Action CallbackOnFail = null)
        {
            string identifier = workspaceObject.mediaObjectId.ToString();

            string url = null;
            Platform.ServerCommunicationCore.PlatformRequest urlRequest = SpacesPlatformClient.instance.GetMediaURL(
                msg => { url = msg.media_file_url; }, null, identifier);

            yield return new WaitUntil(() => urlRequest.isDone);

            if (url == null)
            {
                Debug.LogWarning("Failed to retrieve backend URL for media object.", workspaceObject);
                CallbackOnFail?.Invoke();
                yield break;
            }

            // loading depending on object type
            switch (workspaceObject.mediaObjectType)
            {
                // Image types are awaited inside the coroutine, so it ends after the texture is
                // applied.
                case MediaType.png:
                case MediaType.jpg:
                    Debug.Log("### loading image", workspaceObject);
                    yield return LoadImage(workspaceObject, url, CallbackOnSuccess, CallbackOnFail);
                    break;
                // Plain `other` loads nothing and invokes neither callback.
                case MediaType.other:
                    Debug.Log("No medium");
                    break;
                case MediaType.glb:
                // The combined value 3, and any other value including pdf, goes to the glTF
                // loader.
                case MediaType.other | MediaType.glb:
                default:
                    Debug.Log("### loading glb", workspaceObject);
                    // `LoadGLTF` is not awaited; on success a box collider is added before the
                    // caller's success callback runs.
                    LoadGLTF(workspaceObject, url, CallbackOnSuccess: () => { workspaceObject.GetComponent<ModifiableObject>().AddBoxCollider();  CallbackOnSuccess?.Invoke(); }, CallbackOnFail);
                    break;
            }
        }
        #endregion

        #region Media Center specific stuff

        /// <summary>
        /// Opens the file panel and uploads the first selected path; an empty selection uploads
        /// nothing.
        /// </summary>
        public async void OnButtonUpload()
        {
            // Ignored while a file panel is already open.
            if (isSelecting) return;

            string[] path = await GetFilePaths();

            if (path.Length > 0)
                StartCoroutine(UploadFileRoutine(path[0]));
        }

        /// <summary>
        /// Receives one string holding a path and an object name.
        /// </summary>
        public void OnFileUpload(string url)
        {
            Debug.Log("OnFileUpload(" + url + ")");

            // Expects "path name" separated at the last space, so the path may contain spaces;
            // input without a space is a path with no name.
            int split = url.LastIndexOf(' ');
            // Example: "C:/my files/a.glb Chair" splits at the last space into path "C:/my
            // files/a.glb" and name "Chair"; "a.glb" gives path "a.glb" and a null name.
            string[] data = split < 0 ? new[] { url, null } : new[] { url.Substring(0, split), url.Substring(split + 1) };

            StartCoroutine(UploadFileRoutine(data[0], objectName: data[1]));
        }

        /// <summary>
        /// Runs the open panel on a thread-pool thread with single selection and the glb, pdf, png,
        /// jpg and jpeg filter; `isSelecting` is set for the whole time the panel is open.
        /// </summary>
        public async UniTask<string[]> GetFilePaths()
        {
            isSelecting = true;
            
            var results = await UniTask.RunOnThreadPool(() =>
            {
                var extensions = new[] { new SFB.ExtensionFilter("GLTF Binary, PDF & Image Files", "glb", "pdf", "png", "jpg", "jpeg" ) };
                return SFB.StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
            });
            
            isSelecting = false;

            return results;
        }


        // Upload File from Disk
        private IEnumerator UploadFileRoutine(string path_or_url, string objectName = null, Action<string> mediaObjectIdCallback = null, bool waitForLoadMessage = true)
        {
            // Reads the whole file into memory and passes the file name and extension on to the
            // byte-based upload.
            Debug.Log("UploadFileRoutine(from disk): " + path_or_url);

            // The name passed on is always the file name taken from the path, e.g. "a.glb".
            string name = Path.GetFileName(path_or_url);
            string fileExtension = Path.GetExtension(path_or_url);
            byte[] dataBuffer = File.ReadAllBytes(path_or_url);

            yield return UploadFileRoutine(dataBuffer, fileExtension, name, mediaObjectIdCallback, waitForLoadMessage);
        }

        // Upload File that was dropped onto the desktop view.
        public IEnumerator UploadFileRoutine(byte[] fileBytes, string fileExtension, string objectName, Action<string> mediaObjectIdCallback = null, bool waitForLoadMessage = true)
        {
            // Rejects empty or oversized data, uploads the bytes as a new media object while
            // reporting progress, builds a thumbnail for models, then reports the identifier,
            // hides the popup and refreshes the media list.
            Debug.Log("UploadFileRoutine(bytes): " + objectName);

            string identifier = null;

            if (fileBytes == null || fileBytes.Length == 0)
            {
                Debug.LogError("No data found, abort!");
                yield break;
            }

            // The limit is in bytes: the default 5 MB gives 5 × 1048576 = 5242880 bytes; larger
            // files show an info popup for 5 seconds and stop.
            if (fileBytes.Length > maxFileSizeInMB * 1048576)
            {
                Debug.LogError("Selected File is too big, abort!");

                // display error info popup
                var infoPopup = FindObjectOfType<global::Spaces.Common.InfoPopup>();

                if (infoPopup != null)
                {
                    infoPopup.ShowText(GetLocalizedValue("MaxUploadSizeExceeded") + " \n(" + maxFileSizeInMB.ToString() + " MB)", 5f);
                }
                yield break;
            }

            Debug.Log("Data size is: " + fileBytes.Length.ToString());
            Debug.Log("Name of object is: " + objectName);

            // Create media object entry in database
            Platform.ServerCommunicationCore.PlatformRequest createMediaObjectRequest = SpacesPlatformClient.instance.CreateMediaObject(
                msg => {identifier = msg.media_object.identifier;}, null, fileBytes, objectName, "");

            // First phase: shows upload progress each frame until all bytes are sent or the
            // request ends, e.g. uploadProgress 0.4567 is shown as "45.7%".
            while (createMediaObjectRequest.uploadProgress < 1 && !createMediaObjectRequest.isDone)
            {
                ShowLoadMessage(GetLocalizedValue("Uploading"), objectName, string.Format("{0:0.0}%", createMediaObjectRequest.uploadProgress*100));
                yield return null;
            }

            // Second phase: the upload is complete but the server is still answering, so the popup
            // switches to the processing text.
            while (createMediaObjectRequest.result == UnityWebRequest.Result.InProgress)
            {
                ShowLoadMessage(GetLocalizedValue("Processing"), objectName, string.Format("{0:0.0}%", createMediaObjectRequest.uploadProgress * 100));
                yield return null;
            }

            if (createMediaObjectRequest.success)
            {
                yield return null;

                if (identifier != null)
                {
                    // Only model uploads get a generated thumbnail; images and PDFs, matched by
                    // file extension, skip this step.
                    if (!IsImageMedia(fileExtension) && !IsPDFMedia(fileExtension))
                    {
                        ShowLoadMessage(GetLocalizedValue("FinishedUploading"), objectName, GetLocalizedValue("ThumbnailCreation"));

                        // create thumbnail for gltf media  
                        yield return thumbnailCreator.CreateNewThumbnail(identifier, fileBytes, objectName).ToCoroutine();
                    }
                }
                else
                {
                    Debug.LogError("Could not create thumbnail for uploaded medium!");
                }
            }
            else
            {
                ShowLoadMessage(GetLocalizedValue("FinishedUploading"), objectName, GetLocalizedValue("UploadFailure"));
            }

            // Called after success and failure alike, so the identifier it gets may be null.
            if (mediaObjectIdCallback != null)
                mediaObjectIdCallback(identifier);

            // Keeps the last popup text visible for 2 seconds before hiding it.
            if (waitForLoadMessage)
            {
                yield return new WaitForSeconds(2);
            }

            HideLoadMessage();

            // update media list
            MediaListManager listManager = FindObjectOfType<MediaListManager>();
            if (listManager != null)
            {
                listManager.UpdateButtonList();
            }
        }

        // change the public/private state for a media object
        public void ChangeAccessLevel(string identifier, bool isPublic)
        {
            // Fire-and-forget request with no success or failure callbacks.
            SpacesPlatformClient.instance.SetMediaObjectIsPublic(null, null, identifier, isPublic);
        }

        // normalize media object size at upload
        public static void LimitMediaObjectSize(GameObject go)
        {
            // calculate normalized object size so it will be the same size as a media block (assume uniform scaling)
            Bounds combinedBounds = CalculateLocalBounds(go);
            // The model is scaled by the inverse of divisor × bounds diagonal, e.g. bounds size
            // (2, 1, 2) has diagonal 3, with divisor 0.4 giving 1.2, so a scale of 1 becomes about
            // 0.83.
            var normalizedSize = Instance.mediaLimitDivisor * combinedBounds.size.magnitude;
            go.transform.localScale /= normalizedSize;
        }

        #endregion

        #region Parsing Media types

        /// <summary>
        /// Maps a MIME type to the integer value of `MediaType`; unknown types map to `other` (1).
        /// </summary>
        public int ParseMimeToEnum(string mime)
        {
            switch (mime)
            {
                // Generic binary data is treated as a glb model.
                case "application/octet-stream":
                case "model/gltf-binary":   // .glb
                    return (int)MediaType.glb;
                case "image/png":
                    return (int)MediaType.png;
                case "image/jpg":
                case "image/jpeg":
                    return (int)MediaType.jpg;
                case "application/pdf":
                    return (int)MediaType.pdf;
                default:
                    return (int)MediaType.other;
            }
        }
        #endregion

        #region Local Medium handling

        /// <summary>
        /// Only png and jpg use the image prefab; every other type, including pdf and combined
        /// values, uses the model prefab.
        /// </summary>
        private GameObject GetMediumPrefab(MediaType mediumType)
        {
            switch (mediumType)
            {
                case MediaType.png:
                case MediaType.jpg:
                    return imagePrefab;
                default:                            // gltf, obj
                    return mediumPrefab;
            }
        }

        // get a prefab for the sample objects
        private GameObject GetPrefabFromResourcePath(string name)
        {
            // Looks up the name in Primitives, then InteractiveMedia, then Other, returning the
            // first hit, or null if none holds it.
            GameObject loadedAsset = Resources.Load<GameObject>("MediaCenter/Primitives/" + name);
            if (loadedAsset == null)
            {
                loadedAsset = Resources.Load<GameObject>("MediaCenter/InteractiveMedia/" + name);
            }
            if (loadedAsset == null)
            {
                return Resources.Load<GameObject>("MediaCenter/Other/" + name);
            }

            return loadedAsset;
        }

        /// <summary>
        /// Expects an extension with its leading dot and compares case-insensitively, e.g. ".JPEG"
        /// is an image and "jpeg" without the dot is not.
        /// </summary>
        private bool IsImageMedia(string type)
        {
            string lowerCase = type.ToLower();

            if (lowerCase == ".png" || lowerCase == ".jpg" || lowerCase == ".jpeg")
            {
                return true;
            }
            return false;
        }

        private bool IsPDFMedia(string type)
        {
            if (type.ToLower() == ".pdf")
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Thumbnail handling

        /// <summary>
        /// Uploads the current thumbnail texture as the preview image of the given media object,
        /// waits for the request in the same two phases as the file upload, then refreshes the
        /// media list.
        /// </summary>
        public IEnumerator UploadThumbnailRoutine(string identifier)
        {
            // Encodes `thumbnailCreator.TextureResult`, so a thumbnail must have been created
            // before this routine starts.
            Platform.ServerCommunicationCore.PlatformRequest updateMediaObjectRequest = SpacesPlatformClient.instance.SetMediaObjectPreviewImage(null, null, identifier, thumbnailCreator.TextureResult.EncodeToPNG());
            while (updateMediaObjectRequest.uploadProgress < 1 && !updateMediaObjectRequest.isDone)
            {
                yield return null;
            }

            while (updateMediaObjectRequest.result == UnityWebRequest.Result.InProgress)
            {
                yield return null;
            }

            // The list is refreshed whether or not the upload succeeded.
            FindObjectOfType<MediaListManager>().UpdateButtonList();

            if (!updateMediaObjectRequest.success)
            {
                Debug.LogWarning("Thumbnail upload failure!", this);
            }
        }
        
        #endregion

        /// <summary>
        /// Starts from the first renderer's world-space bounds and grows them to include every
        /// other renderer, giving one box around the whole model.
        /// </summary>
        public static Bounds CalculateLocalBounds(GameObject go)
        {
            Renderer[] renderers = GetRenderers(go);

            Bounds bounds = renderers[0].bounds;

            if (renderers.Length > 1)
            {
                for (int i = 1; i < renderers.Length; i++)
                {
                    // Skips sprite renderers, while `GetRenderers` already limits the array to
                    // mesh and skinned mesh renderers.
                    if (!(renderers[i] is SpriteRenderer))
                    {
                        bounds.Encapsulate(renderers[i].bounds);
                    }
                }
            }

            return bounds;
        }

        /// <summary>
        /// Collects mesh and skinned mesh renderers of the object and all its children, leaving out
        /// any other renderer type.
        /// </summary>
        public static Renderer[] GetRenderers(GameObject go)
        {
            Renderer[] allRenderers = go.GetComponentsInChildren<Renderer>();

            List<Renderer> filteredRenderers = new List<Renderer>();

            foreach (var renderer in allRenderers)
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    filteredRenderers.Add(renderer);
                }
            }

            return filteredRenderers.ToArray();
        }

        /// <summary>
        /// Averages all vertex positions in world space, so meshes with more vertices weigh more,
        /// e.g. 4 vertices at x=0 and 2 at x=6 give x=2; returns Vector3.zero if no vertices are
        /// found.
        /// </summary>
        public static Vector3 CalculateCombinedMeshCenterWorld(GameObject obj)
        {
            MeshFilter[] meshFilters = obj.GetComponentsInChildren<MeshFilter>();

            Vector3 combinedCenter = Vector3.zero;
            int totalVertices = 0;

            // Skinned meshes are only used when the object has no mesh filters at all.
            if (meshFilters.Length > 0)
            {
                foreach (MeshFilter meshFilter in meshFilters)
                {
                    Vector3[] vertices = meshFilter.mesh.vertices;

                    foreach (Vector3 vertex in vertices)
                    {
                        // Jede Vertex in Weltkoordinaten transformieren
                        Vector3 worldVertex = meshFilter.transform.TransformPoint(vertex);
                        combinedCenter += worldVertex;
                    }

                    totalVertices += vertices.Length;
                }
            }   // check for skinned mesh renderers
            else if (obj.GetComponentsInChildren<SkinnedMeshRenderer>().Length > 0)
            {
                // Uses the shared mesh's stored vertices transformed by the renderer's transform,
                // not the current animated pose.
                foreach (SkinnedMeshRenderer skin in obj.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    Vector3[] vertices = skin.sharedMesh.vertices;

                    foreach (Vector3 vertex in vertices)
                    {
                        Vector3 worldVertex = skin.transform.TransformPoint(vertex);
                        combinedCenter += worldVertex;
                    }

                    totalVertices += vertices.Length;
                }
            }

            // Guards the division so an object with no vertices returns the zero vector.
            if (totalVertices > 0)
            {
                combinedCenter /= totalVertices;
            }

            return combinedCenter;
        }

        /// <summary>
        /// Returns null for a null texture; otherwise the sprite uses a fixed 256×256 rectangle
        /// from the texture's origin with a pivot at (0, 0).
        /// </summary>
        public static Sprite CreateThumbnailSpriteFromTexture(Texture2D tex)
        {
            if (tex != null)
            {
                return Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2());
            }

            return null;
        }
    }

}
