using Melritec.Spaces.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// The media library list (media centre, the journal's image browser, the media wall's content
    /// browser). It fetches the user's media objects and shows one row per object whose type
    /// passes MediaListFilter: name, MediaPreview thumbnail with the type icon as fallback, and a
    /// public/private toggle. A picked row goes to the media wall being edited, else to the
    /// journal's image entry (journal browser), else a PDF is downloaded. The list is fetched again
    /// on enable, after uploads and when its filter changes (filterChanged).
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

        [SerializeField]
        private MediaListFilter mediaListFilter;

        private MediaWallContentManager mediaWallContentManager;

        private int listRequestCount;

        private void Awake()
        {
            // The runtime editor's media browser has no filter.
            if (mediaListFilter != null)
            {
                mediaListFilter.filterChanged.AddListener(UpdateButtonList);
            }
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
            int request = ++listRequestCount;
            SpacesPlatformClient.instance.GetMediaList(msg =>
            {
                if (request == listRequestCount)
                {
                    BuildButtonList(msg.media_objects);
                }
            }, err => Debug.LogWarning("Could not fetch the media list: " + err, this));
        }

        private void BuildButtonList(SpacesPlatformClient.ApiMediaObject[] mediaObjects)
        {
            foreach (Transform row in listParent)
            {
                Destroy(row.gameObject);
            }

            foreach (SpacesPlatformClient.ApiMediaObject entry in mediaObjects)
            {
                MediaController.MediaType type = (MediaController.MediaType)MediaController.Instance.ParseMimeToEnum(entry.mime_type);
                if (!MediaListFilter.MatchFilter(type))
                    continue;

                GameObject rowObject = Instantiate(mediaButtonPrefab, listParent);
                rowObject.name = entry.name;
                rowObject.GetComponentInChildren<TMP_Text>(true).text = entry.name;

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
