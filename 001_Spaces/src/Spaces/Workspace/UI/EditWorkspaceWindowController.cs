/*
 * Drives a workspace dialog with five pages: a template prompt, creating a workspace from a picked
 * template, editing name and description, managing who has access, and showing an invite code.
 * ShowPrompt and the public Setup_ methods pick the page through ShowEditPage, store the workspace
 * or template they act on in shared fields, and fill the inputs. Button handlers then send the
 * matching SpacesPlatformClient request and act only in its success callback. On the access page,
 * membership edits build up locally as pending add and remove lists that are sent together on
 * save. CloseWindow deactivates the object, which triggers OnDisable to reset the page state and
 * stored data.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Spaces.Common;
using SpacesPlatformClient = Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Spaces.Workspace.UI
{
    public class EditWorkspaceWindowController : MonoBehaviour
    {
        /// <summary>
        /// Which page ShowEditPage last showed. CloseWindow reads it to decide whether the
        /// unsaved-changes check and the access-page cleanup apply.
        /// </summary>
        private enum EditState { CREATE, EDIT, ACCESS, INVITE_CODE }

        [SerializeField] private WorkspaceUIController workspaceUIController;
        [Space]
        [SerializeField] private GameObject promptPage;
        [SerializeField] private GameObject createPage;
        [SerializeField] private GameObject editPage;
        [SerializeField] private GameObject accessPage;
        [SerializeField] private GameObject inviteCodePage;
        [Space]
        public TMP_Text TitleText;
        [SerializeField] private Button closeWindow;
        [Space]
        [SerializeField] private ConfirmDialog confirmDialog;

        [Header("Prompt elements")]
        [SerializeField] private RectTransform templateButtonHolder;
        [SerializeField] private TemplateButton templateButtonPrefab;
        /// <summary>
        /// Tiles made by the latest PopulateTemplateButtons call, kept so the next call can destroy
        /// them before building new ones.
        /// </summary>
        private List<TemplateButton> templateButtons = new();

        [Header("Create elements")]
        [SerializeField] private Image templateThumbnail;
        [SerializeField] private TMP_Text templateName;
        [SerializeField] private TMP_Text templateDescription;
        [SerializeField] private TMP_InputField createWorkspaceName;
        [SerializeField] private TMP_InputField createWorkspaceDescription;
        [SerializeField] private Button createButton;
        [Header("Edit elements")]
        [SerializeField] private Button editWorkspaceDeleteButton;
        [SerializeField] private TMP_InputField editWorkspaceName;
        [SerializeField] private TMP_InputField editWorkspaceDescription;
        [SerializeField] private GameObject editAccessKeyDisplay;
        [SerializeField] private TMP_InputField editAccessKeyOutputField;
        [SerializeField] private Button editAccessKeyCopyButton;
        [SerializeField] private Button editButton;

        [Header("Access elements")]
        [SerializeField] private TMP_Text sharedWorkspaceName;
        [SerializeField] private Button saveAccessChangesButton;
        [SerializeField] private Toggle workspacePublicToggle;
        [SerializeField] private TMP_InputField userNameSearch;
        [SerializeField] private RectTransform userSuggestionDropdownHolder;
        [SerializeField] private GameObject userSuggestionUIPrefab;
        [SerializeField] private RectTransform userListHolder;
        [SerializeField] private GameObject userListPrefab;
        /// <summary>
        /// Dropdown rows for the current search, rebuilt on each PopulateUserSuggestions call.
        /// </summary>
        private List<UserUIElement> userSuggestions = new();
        /// <summary>
        /// Rows for users shown as having access: the loaded members plus locally added ones, minus
        /// locally removed ones. Suggestions and adds check this list to skip duplicates.
        /// </summary>
        private List<UserUIElement> currentWorkspaceUsers = new();
        /// <summary>
        /// Pending diff of uuids not yet sent. A uuid is never in both lists, because adding
        /// cancels a pending removal and removing cancels a pending add. UpdateWorkspaceAccess
        /// sends them and clears them only on success.
        /// </summary>
        private List<string> addedUsersToWorkspace = new();
        private List<string> removedUsersFromWorkspace = new();

        [Header("Invite Code elements")]
        [SerializeField] private TMP_Text workspaceNameInviteCode;
        [SerializeField] private TMP_InputField inviteCodeField;
        [SerializeField] private Button generateInviteCodeButton;

        private EditState editState;
        /// <summary>
        /// Workspace that the edit, access or invite-code page acts on. The Setup_ methods set it
        /// and OnDisable clears it, so handlers that read its identifier need a Setup_ call first.
        /// </summary>
        private global::Melritec.Spaces.Platform.SpacesPlatformClient.Workspace currentWorkspace;
        /// <summary>
        /// Template picked on the prompt page; CreateWorkspace sends its asset bundle identifier.
        /// </summary>
        private global::Melritec.Spaces.Platform.SpacesPlatformClient.Template currentTemplate;

        void Awake()
        {
            // - Create menu
            InitCreateWorkspaceButton();
            // - Edit menu
            editButton.onClick.AddListener(UpdateWorkspace);
            editWorkspaceDeleteButton.onClick.AddListener(DeleteWorkspace);
            closeWindow.onClick.AddListener(CloseWindow);
            saveAccessChangesButton.onClick.AddListener(UpdateWorkspaceAccess);
            // Selecting the name or description field opens a modal input dialog seeded with the
            // current text. The entered value comes back through SetWorkspaceName or
            // SetWorkspaceDescription, which replace an empty result with a space.
            editWorkspaceName.onSelect.AddListener((a) => FindObjectOfType<ModalInputDialog>().OpenInputDialog("Workspace name", SetWorkspaceName, null, editWorkspaceName.text, true));
            editWorkspaceDescription.onSelect.AddListener((a) => FindObjectOfType<ModalInputDialog>().OpenInputDialog("Workspace description", SetWorkspaceDescription, null, editWorkspaceDescription.text, true));
            // - Access menu
            userNameSearch.onValueChanged.AddListener(RequestUserSuggestions);
            // Hotkeys and the rig are turned off while the search field has focus, and turned back
            // on when it loses focus.
            userNameSearch.onSelect.AddListener((a) => HotkeyManager.Instance.DisableHotkeysAndRig());
            userNameSearch.onDeselect.AddListener((a) => HotkeyManager.Instance.EnableHotkeysAndRig());
            // - Invite Code menu     
            generateInviteCodeButton.onClick.AddListener(() => {
                // Asks the platform for a new code for the current workspace, then redraws the
                // page from the workspace returned in the reply.
                SpacesPlatformClient.instance.GenerateInviteCode(
                    (SpacesPlatformClient.ApiMessage msg) => { Setup_InviteCode(msg.workspace); },
                    null,
                    currentWorkspace.identifier
                );
            });
        }

        /// <summary>
        /// Runs when CloseWindow deactivates the object. It switches back to the create state with
        /// the prompt hidden and forgets the workspace and template, so the next Setup_ call starts
        /// from empty fields.
        /// </summary>
        void OnDisable()
        {
            ShowEditPage(false);
            currentWorkspace = null;
            currentTemplate = null;
            editWorkspaceName.text = "";
            editWorkspaceDescription.text = "";
        }

        /// <summary>
        /// Awake calls this once. Each further call adds another listener, so a single click would
        /// send one more create request for each extra call.
        /// </summary>
        public void InitCreateWorkspaceButton()
        {
            createButton.onClick.AddListener(CreateWorkspace);
        }

        /// <summary>
        /// Shows the prompt page with a tile per platform template; a picked tile sets up the create
        /// page for its template.
        /// </summary>
        public void ShowPrompt()
        {
            ShowEditPage(true);
            // Tiles are built only when the template list arrives. No failure handler is passed,
            // so a failed request leaves the existing tiles as they are.
            SpacesPlatformClient.instance.GetTemplates((SpacesPlatformClient.ApiMessage msg) => { PopulateTemplateButtons(msg.templates); }, null);
        }

        private void PopulateTemplateButtons(SpacesPlatformClient.Template[] templates)
        {
            // Old tiles are destroyed first, so repeated calls don't stack duplicate tiles.
            foreach (TemplateButton templateButton in templateButtons)
            {
                Destroy(templateButton.gameObject);
            }
            templateButtons.Clear();

            foreach (SpacesPlatformClient.Template template in templates)
            {
                TemplateButton templateButton = Instantiate(templateButtonPrefab, templateButtonHolder);
                templateButton.gameObject.SetActive(true);
                // Clicking a tile calls Select(true), which raises OnSelected and hands the tile's
                // template to Setup_CreateWorkspace, which switches to the create page.
                templateButton.OnSelected += (selected) => Setup_CreateWorkspace(selected.Template);
                templateButton.SetupTemplateButtons(template, () => templateButton.Select(true));
                templateButtons.Add(templateButton);
            }
        }

        /// <summary>
        /// Shows the prompt page when showPrompt is true, otherwise the page for state; the
        /// invite-code page depends only on state. For example, ShowEditPage(true) shows only the
        /// prompt with the close button hidden, while ShowEditPage(false, EditState.ACCESS) shows
        /// only the access page with the close button visible.
        /// </summary>
        void ShowEditPage(bool showPrompt, EditState state = EditState.CREATE)
        {
            promptPage.SetActive(showPrompt);
            createPage.SetActive(state == EditState.CREATE && !showPrompt);
            editPage.SetActive(state == EditState.EDIT && !showPrompt);
            accessPage.SetActive(state == EditState.ACCESS && !showPrompt);
            inviteCodePage.SetActive(state == EditState.INVITE_CODE);
            editState = state;
            // hide close button while in "prompt"-page (this creates the illusion it is not a real "edit page")
            closeWindow.gameObject.SetActive(!showPrompt);
        }

        public void Setup_CreateWorkspace(global::Melritec.Spaces.Platform.SpacesPlatformClient.Template template)
        {
            ShowEditPage(false, EditState.CREATE);
            currentTemplate = template;
            // Hides the close button that ShowEditPage just made visible, so the create page has
            // none. The public toggle is hidden because it belongs to the access page.
            closeWindow.gameObject.SetActive(false);
            workspacePublicToggle.gameObject.SetActive(false);
            templateName.text = currentTemplate.name;

            // Normally, if we want to set an empty string, we could just call `templateDescription.text = text` - doing so should trigger the update of the TMP text.
            // However, this does not work if 
            // a) the TMP text component is disabled while setting the text or
            // b) the previous text was also empty (so setting the text to an empty string does not really change the text, so the TMP text does not know it needs to update itself).
            //
            // The following workaround fixes this problem.
            templateDescription.text = EnsureTMPTextUpdate(currentTemplate.description);
        }

        /// <summary>
        /// Rows are appended to currentWorkspaceUsers without clearing it first. The list is
        /// emptied only when CloseWindow runs in the access state, so the window has to be closed
        /// that way before the next call.
        /// </summary>
        public void Setup_AccessWorkspace(global::Melritec.Spaces.Platform.SpacesPlatformClient.Workspace workspace, global::Melritec.Spaces.Platform.SpacesPlatformClient.AppUser[] accessUsers)
        {
            // Assigns workspace data
            ShowEditPage(false, EditState.ACCESS);
            currentWorkspace = workspace;
            workspacePublicToggle.gameObject.SetActive(true);
            // Sets the toggle without notifying its listeners. It shows on only when is_public
            // equals true.
            workspacePublicToggle.SetIsOnWithoutNotify(workspace.is_public == true);

            // Populates list of shared users
            for (int i = 0; i < accessUsers.Length; i++)
            {
                UserUIElement user = CreateUserUIElement(accessUsers[i]);
                currentWorkspaceUsers.Add(user);
            }
        }

        private void RequestUserSuggestions(string letters)
        {
            // An empty search clears the dropdown without sending a request. Otherwise the search
            // result replaces the suggestions, and an error clears them.
            if (string.IsNullOrEmpty(letters))
            {
                PopulateUserSuggestions(null);
                return;
            }
            SpacesPlatformClient.instance.FindUsers((SpacesPlatformClient.ApiMessage msg) => { PopulateUserSuggestions(msg.app_users); }, (string msg) => { PopulateUserSuggestions(null); }, letters);
        }

        /// <summary>
        /// Always destroys the previous suggestions first. With a null argument it stops there,
        /// which is how the other methods clear the dropdown.
        /// </summary>
        private void PopulateUserSuggestions(global::Melritec.Spaces.Platform.SpacesPlatformClient.AppUser[] userInfos)
        {
            foreach (UserUIElement suggestion in userSuggestions)
            {
                Destroy(suggestion.gameObject);
            }
            userSuggestions.Clear();

            if (userInfos == null)
            {
                return;
            }
            for (int i = 0; i < userInfos.Length; i++)
            {
                // The limit applies to the result index, not to rows added, so only the first five
                // results are checked. For example, if result 0 is the owner, at most four rows
                // appear.
                if (i >= 5)
                {
                    break; // suggest at most 5 users
                }
                if (userInfos[i].uuid == currentWorkspace.owner_uuid)
                {
                    continue; // don't suggest owner
                }
                // Relies on Unity's object-to-bool conversion: a found row means the user already
                // has access or is a pending add.
                if (currentWorkspaceUsers.Find(x => x.UserInfo.uuid == userInfos[i].uuid))
                {
                    continue; // don't suggest users who are already part of ws
                }

                UserUIElement userSuggestion = Instantiate(userSuggestionUIPrefab, userSuggestionDropdownHolder).GetComponent<UserUIElement>();
                userSuggestion.SetUserInfo(userInfos[i]);
                userSuggestion.GetComponentInChildren<Button>().onClick.AddListener(() => { AddUserFromDropdown(userSuggestion); });
                userSuggestions.Add(userSuggestion);
            }
            // If no row was added, either because there were no results or because all were
            // skipped, one disabled placeholder row is shown instead.
            if (userSuggestions.Count == 0)
            {
                UserUIElement userSuggestion = Instantiate(userSuggestionUIPrefab, userSuggestionDropdownHolder).GetComponent<UserUIElement>();
                userSuggestion.SetUserInfo(new SpacesPlatformClient.AppUser() { username = "Keine Treffer" });
                userSuggestion.GetComponentInChildren<Button>().interactable = false;
                userSuggestions.Add(userSuggestion);
            }
        }

        private void AddUserFromDropdown(UserUIElement user)
        {
            AddUserToSharedAccess(user);
            PopulateUserSuggestions(null);
        }

        private void AddUserToSharedAccess(UserUIElement user)
        {
            AddUserToWorkspace(user.UserInfo);
            PopulateUserSuggestions(null);
            userNameSearch.text = "";
        }

        /// <summary>
        /// Users already listed are ignored. Otherwise a row is added and the diff updated:
        /// re-adding a user whose removal is pending only cancels that removal, and any other user
        /// becomes a pending add. Example: removing member X gives removed [X]; adding X back
        /// leaves both lists empty.
        /// </summary>
        private void AddUserToWorkspace(global::Melritec.Spaces.Platform.SpacesPlatformClient.AppUser user)
        {
            if (currentWorkspaceUsers.Find(x => x.UserInfo.uuid == user.uuid) != null)
            {
                return;
            }
            UserUIElement userListEntry = CreateUserUIElement(user);
            currentWorkspaceUsers.Add(userListEntry);
            if (removedUsersFromWorkspace.Contains(user.uuid))
            {
                // deleting already existing entry
                removedUsersFromWorkspace.Remove(user.uuid);
            }
            else if (!addedUsersToWorkspace.Contains(user.uuid))
            {
                // adding new entry
                addedUsersToWorkspace.Add(user.uuid);
            }
        }

        /// <summary>
        /// Mirrors AddUserToWorkspace: removing a user whose add is pending only drops that add,
        /// and anyone else becomes a pending removal. The row is destroyed in either case.
        /// </summary>
        public void RemoveUserFromWorkspace(UserUIElement user)
        {
            if (currentWorkspaceUsers.Contains(user))
            {
                currentWorkspaceUsers.Remove(user);
            }
            if (addedUsersToWorkspace.Contains(user.UserInfo.uuid))
            {
                // delete user-add-entry
                addedUsersToWorkspace.Remove(user.UserInfo.uuid);
            }
            else if (!removedUsersFromWorkspace.Contains(user.UserInfo.uuid))
            {
                // create user-delete-entry
                removedUsersFromWorkspace.Add(user.UserInfo.uuid);
            }
            DeleteUserUIElement(user);
        }

        /// <summary>
        /// Each row's button removes that same row, so no lookup is needed when a user is taken off
        /// the list.
        /// </summary>
        private UserUIElement CreateUserUIElement(SpacesPlatformClient.AppUser user)
        {
            UserUIElement addUser = Instantiate(userListPrefab, userListHolder).GetComponent<UserUIElement>();
            addUser.SetUserInfo(user);
            addUser.GetComponentInChildren<Button>().onClick.AddListener(() => { RemoveUserFromWorkspace(addUser); });
            return addUser;
        }

        private void DeleteUserUIElement(UserUIElement user)
        {
            Destroy(user.gameObject);
        }

        /// <summary>
        /// Shows the edit page. The template labels are set to a single space, which clears them
        /// while keeping TMP updating, the same workaround EnsureTMPTextUpdate uses.
        /// </summary>
        public void Setup_EditWorkspace(global::Melritec.Spaces.Platform.SpacesPlatformClient.Workspace workspace)
        {
            ShowEditPage(false, EditState.EDIT);
            currentWorkspace = workspace;
            closeWindow.gameObject.SetActive(true);
            editWorkspaceDeleteButton.gameObject.SetActive(true);
            workspacePublicToggle.gameObject.SetActive(false);
            templateName.text = " ";
            templateDescription.text = " ";

            // The access key row and its copy button appear only when the workspace has a
            // non-empty key.
            if (!string.IsNullOrEmpty(currentWorkspace.asset_bundle_access_key))
            {
                editAccessKeyDisplay.SetActive(true);
                editAccessKeyOutputField.text = currentWorkspace.asset_bundle_access_key;
                editAccessKeyCopyButton.gameObject.SetActive(true);
            }
            else
            {
                editAccessKeyDisplay.SetActive(false);
                editAccessKeyCopyButton.gameObject.SetActive(false);
            }

            editWorkspaceName.text = currentWorkspace.name;
            editWorkspaceDescription.text = currentWorkspace.description;
        }

        public void DeleteWorkspace()
        {
            // Asks for confirmation first. Only after the user agrees and the platform confirms
            // the deletion does it close this window and the room popup and reopen the private
            // workspace list.
            confirmDialog.OpenObjectConfirmDialog("Möchten Sie den Workspace löschen?", "Abbruch", "Ja",
                () => {
                    SpacesPlatformClient.instance.DeleteWorkspace(
                        (SpacesPlatformClient.ApiMessage msg) => {
                            CloseWindow();
                            RoomEnteringPopup.Instance.Close();
                            workspaceUIController.OpenWorkspacePage(WorkspaceUIController.FilterType.PRIVATE);
                        },
                        null,
                        currentWorkspace.identifier
                    );
                },
                null, true, " ", true
            );
        }

        private void SetWorkspaceName(string name)
        {
            editWorkspaceName.text = EnsureTMPTextUpdate(name);
        }

        private void SetWorkspaceDescription(string description)
        {
            editWorkspaceDescription.text = EnsureTMPTextUpdate(description);
        }

        private string EnsureTMPTextUpdate(string text)
        {
            // Empty string would cause TMP to not update, so we need to set the text to a space.
            // See comment in #Setup_CreateWorkspace for more details.
            return text == "" ? " " : text;
        }

        /// <summary>
        /// Needs Setup_CreateWorkspace to have set currentTemplate first. Event participants get a
        /// short denial popup and no request is sent. On success the private workspace list is
        /// opened.
        /// </summary>
        public void CreateWorkspace()
        {
            if (LocalPlayer.IsEventParticipant)
            {
                Debug.Log("Event Participants are not allowed to add media objects.");
                FindObjectOfType<InfoPopup>()?.ShowText("permission denied", 2);
                return;
            }
            SpacesPlatformClient.instance.CreateWorkspace(
                (SpacesPlatformClient.ApiMessage msg) => {
                    workspaceUIController.OpenWorkspacePage(WorkspaceUIController.FilterType.PRIVATE);
                }, null, createWorkspaceName.text, createWorkspaceDescription.text, currentTemplate.asset_bundle_identifier);
        }

        public void UpdateWorkspace()
        {
            // Sends the edited name and description, with null in the last slot, which
            // UpdateWorkspaceAccess fills with the public flag. On success it copies the new texts
            // into the room popup and reopens the workspace page with its default filter.
            SpacesPlatformClient.instance.UpdateWorkspace((SpacesPlatformClient.ApiMessage msg) => {
                RoomEnteringPopup.Instance.roomName.text = EnsureTMPTextUpdate(editWorkspaceName.text);
                RoomEnteringPopup.Instance.roomDescription.text = EnsureTMPTextUpdate(editWorkspaceDescription.text);
                workspaceUIController.OpenWorkspacePage();
            }, null, currentWorkspace.identifier, editWorkspaceName.text, editWorkspaceDescription.text, null);
        }

        /// <summary>
        /// Sends the member diff only if something changed, then the public flag via
        /// UpdateWorkspace (name and description null) once the member diff is saved. The pending
        /// lists are cleared only when the second succeeds, so a failed request keeps them and the
        /// window open.
        /// </summary>
        public void UpdateWorkspaceAccess(){
            string[] users_to_add= null;

            // Empty lists stay null. The check below uses this to skip the access request when no
            // member changed.
            if (addedUsersToWorkspace.Count > 0) {
                users_to_add = new string[addedUsersToWorkspace.Count];
                for (var i = 0; i < addedUsersToWorkspace.Count; i++) {
                    users_to_add[i] = addedUsersToWorkspace[i];
                }
            }

            string[] users_to_remove = null;
            if (removedUsersFromWorkspace.Count > 0) {
                users_to_remove = new string[removedUsersFromWorkspace.Count];

                for (var i = 0; i < removedUsersFromWorkspace.Count; i++) {
                    users_to_remove[i] = removedUsersFromWorkspace[i];
                }
            }
            if (users_to_add != null || users_to_remove != null)
            {
                SpacesPlatformClient.instance.UpdateWorkspaceAccess(
                    (SpacesPlatformClient.ApiMessage msg) => { UpdatePublicFlag(); },
                    null,
                    currentWorkspace.identifier,
                    users_to_add,
                    users_to_remove
                );
            }
            else
            {
                UpdatePublicFlag();
            }

            void UpdatePublicFlag()
            {
                SpacesPlatformClient.instance.UpdateWorkspace(
                    (SpacesPlatformClient.ApiMessage msg) => {
                        addedUsersToWorkspace.Clear();
                        removedUsersFromWorkspace.Clear();
                        CloseWindow();
                    },
                    null,
                    currentWorkspace.identifier, null, null, workspacePublicToggle.isOn
                );
            }
        }

        public void Setup_InviteCode(Melritec.Spaces.Platform.SpacesPlatformClient.Workspace workspace)
        {
            ShowEditPage(false, EditState.INVITE_CODE);
            currentWorkspace = workspace;
            closeWindow.gameObject.SetActive(true);
            // A null or empty invite code is shown as a space, for the same TMP reason that
            // EnsureTMPTextUpdate handles.
            inviteCodeField.text = currentWorkspace.invite_code != null && currentWorkspace.invite_code.Length > 0 ? currentWorkspace.invite_code : " ";
        }

        public void CloseWindow()
        {
            // In the access state with pending adds or removes, it asks before closing and
            // discards the changes if the user confirms. In every other case it closes at once.
            bool AreChangesUnsaved()
            {
                if (addedUsersToWorkspace.Count > 0 || removedUsersFromWorkspace.Count > 0)
                {
                    return true;
                }
                return false;
            }

            void CleanAndClose()
            {
                // Only the access page creates rows and pending lists, so it is the only state
                // that needs cleanup. Deactivating the object afterwards triggers OnDisable.
                switch (editState)
                {
                    case EditState.ACCESS:
                        foreach (var user in currentWorkspaceUsers)
                        {
                            DeleteUserUIElement(user);
                        }
                        currentWorkspaceUsers.Clear();
                        addedUsersToWorkspace.Clear();
                        removedUsersFromWorkspace.Clear();
                        PopulateUserSuggestions(null);
                        userNameSearch.text = "";
                        break;
                    case EditState.CREATE:
                        break;
                    case EditState.EDIT:
                        break;
                }
                gameObject.SetActive(false);
            }

            if (editState == EditState.ACCESS)
            {
                if (AreChangesUnsaved())
                {
                    confirmDialog.OpenObjectConfirmDialog("Sie haben ungespeicherte Änderungen. Trotzdem schließen?", "Abbruch", "Schließen",
                    () => { CleanAndClose(); },
                    null, true, " ", true);
                    return;
                }
                CleanAndClose();
                return;
            }
            CleanAndClose();
        }
    }
}
