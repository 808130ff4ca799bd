using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces.Platform;
using SpacesPlatformClient = Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Spaces.Workspace.UI
{
    /// <summary>
    /// Workspace browser: lists the user's own workspaces or those shared with them, one
    /// WorkspaceListEntry per workspace. A picked workspace opens the room entering popup, or, when
    /// the browser was opened for a portal, becomes that portal's target.
    /// </summary>
    public class WorkspaceUIController : MonoBehaviour
    {
        public enum FilterType { PRIVATE, SHARED }

        [SerializeField] private Button privateFilterButton;
        [SerializeField] private Button sharedFilterButton;
        [SerializeField] private RectTransform workspaceListHolder;
        [SerializeField] private WorkspaceListEntry workspaceListEntryPrefab;

        private FilterType currentFilter;
        private PortalSettings portalSettings;
        private List<WorkspaceListEntry> workspaceEntries = new();

        void Awake()
        {
            privateFilterButton.onClick.AddListener(() => OpenWorkspacePage(FilterType.PRIVATE));
            sharedFilterButton.onClick.AddListener(() => OpenWorkspacePage(FilterType.SHARED));
        }

        void OnEnable()
        {
            OpenWorkspacePage(currentFilter);
        }

        /// <summary>
        /// Shows the list for the filter, fetched anew from the platform. The open filter's button
        /// is not interactable.
        /// </summary>
        public void OpenWorkspacePage(FilterType filter = default)
        {
            currentFilter = filter;
            privateFilterButton.interactable = filter != FilterType.PRIVATE;
            sharedFilterButton.interactable = filter != FilterType.SHARED;

            SpacesPlatformClient.instance.GetWorkspaceList(
                (SpacesPlatformClient.ApiMessage msg) => {
                    // An answer for a filter that was left meanwhile is dropped.
                    if (currentFilter == filter)
                    {
                        PopulateWorkspaceList(msg.workspaces);
                    }
                },
                null,
                filter == FilterType.SHARED
            );
        }

        /// <summary>
        /// Opens the browser for a portal: a pick assigns the workspace to it.
        /// </summary>
        public void SetPortalSettings(PortalSettings portalSettings)
        {
            this.portalSettings = portalSettings;
            OpenWorkspacePage(currentFilter);
        }

        private void PopulateWorkspaceList(SpacesPlatformClient.Workspace[] workspaces)
        {
            foreach (WorkspaceListEntry entry in workspaceEntries)
            {
                Destroy(entry.gameObject);
            }
            workspaceEntries.Clear();

            foreach (SpacesPlatformClient.Workspace workspace in workspaces)
            {
                WorkspaceListEntry entry = Instantiate(workspaceListEntryPrefab, workspaceListHolder);
                entry.gameObject.SetActive(true);
                entry.Setup(workspace, () => OnWorkspacePicked(entry));
                workspaceEntries.Add(entry);
            }
        }

        private void OnWorkspacePicked(WorkspaceListEntry entry)
        {
            if (portalSettings != null)
            {
                portalSettings.SetWorkspace(entry.Workspace);
            }
            else
            {
                RoomEnteringPopup.Instance.Show(entry.Workspace, entry.WorkspaceThumbnail);
            }
        }
    }
}
