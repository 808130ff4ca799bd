using System;
using System.Collections;
using Melritec.Spaces.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// The media library list (media centre, the journal's image browser, the media wall's content
    /// browser). It fetches the user's media objects and shows one row per object whose type
    /// passes MediaListFilter: name, MediaPreview thumbnail with the type icon as fallback, and a
    /// public/private toggle. A picked row goes to the media wall being edited, else to the
    /// journal's image entry (journal browser), else a PDF is downloaded. The list is fetched again
    /// on enable, after uploads and when the filter changes (filterChanged wired to
    /// UpdateButtonList).
    /// </summary>
    public class MediaListManager : MonoBehaviour
    {
        [SerializeField]
        private GameObject mediaButtonPrefab;

        [SerializeField]
        private Transform listParent;

        [SerializeField]
        private bool isJournalBrowser;

        [SerializeField]
        private MediaThumbnailManager thumbnailManager;

        private MediaWallContentManager mediaWallContentManager;

        private Coroutine updateRoutine;

        [Serializable]
        private class MediaList
        {
            public MediaObjectEntry[] media_objects;
        }

        [Serializable]
        private class MediaObjectEntry
        {
            public string identifier;
            public string name;
            public string mime_type;
            public bool is_public;
        }

        private void OnEnable()
        {
            UpdateButtonList();
        }

        public void SetMediaWallContentManager(MediaWallContentManager mediaWallContentManager)
        {
            this.mediaWallContentManager = mediaWallContentManager;
        }

        /// <summary>
        /// A list still loading is dropped, so only the newest answer builds rows.
        /// </summary>
        public void UpdateButtonList()
        {
            if (updateRoutine != null)
            {
                StopCoroutine(updateRoutine);
            }
            updateRoutine = StartCoroutine(UpdateButtonListRoutine());
        }

        private IEnumerator UpdateButtonListRoutine()
        {
            // GET media -> {media_objects: [{identifier, name, mime_type, is_public}]}, with the
            // platform client's token.
            using UnityWebRequest www = UnityWebRequest.Get(SpacesPlatformClient.ServerBaseURL + "media");
            SpacesPlatformClient.instance.AddAuthTokenToRequest(www);
            yield return www.SendWebRequest();
            updateRoutine = null;

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("Could not fetch the media list: " + www.error, this);
                yield break;
            }

            MediaList mediaList = JsonUtility.FromJson<MediaList>(www.downloadHandler.text);

            foreach (Transform row in listParent)
            {
                Destroy(row.gameObject);
            }

            foreach (MediaObjectEntry entry in mediaList.media_objects)
            {
                MediaController.MediaType type = (MediaController.MediaType)MediaController.Instance.ParseMimeToEnum(entry.mime_type);
                if (!MediaListFilter.MatchFilter(type))
                    continue;

                GameObject rowObject = Instantiate(mediaButtonPrefab, listParent);
                rowObject.name = entry.name;
                rowObject.GetComponentInChildren<TMP_Text>().text = entry.name;

                MediaPreview preview = rowObject.GetComponentInChildren<MediaPreview>(true);
                preview.defaultIcon.sprite = thumbnailManager.GetThumbnail(type);
                preview.SetIdentifier(entry.identifier);

                // A row prefab that only picks (journal, media wall) has no access toggle.
                Toggle publicToggle = rowObject.GetComponentInChildren<Toggle>(true);
                if (publicToggle != null)
                {
                    publicToggle.SetIsOnWithoutNotify(entry.is_public);
                    publicToggle.onValueChanged.AddListener(isPublic => MediaController.Instance.ChangeAccessLevel(entry.identifier, isPublic));
                }

                rowObject.GetComponent<Button>().onClick.AddListener(() => OnMediaPicked(entry.identifier, entry.name, type));
            }
        }

        private void OnMediaPicked(string identifier, string name, MediaController.MediaType type)
        {
            if (mediaWallContentManager != null)
            {
                mediaWallContentManager.AddMedia(identifier);
            }
            else if (isJournalBrowser)
            {
                JournalController.Instance.SetImageContent(identifier);
            }
            else if (type == MediaController.MediaType.pdf)
            {
                MediaController.Instance.DownloadPDF(identifier, name);
            }
        }
    }
}
