using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Chat
{
    /// <summary>
    /// Picks a chat user: the typed text filters the searchable users by name or ID into result rows.
    /// A row click (or Enter on the first result) raises UserSelected, Enter without a result raises
    /// it with null, Escape or the cancel button raises SearchCancelled, and leaving the input field
    /// without picking raises FocusLost.
    /// </summary>
    public class ChatUserSearchUI : MonoBehaviour
    {
        [SerializeField] private TMP_InputField _searchInput;
        [SerializeField] private Button _cancelButton;
        [SerializeField] private RectTransform _resultsParent;
        [SerializeField] private Button _resultPrefab;

        public event Action<ChatUserSearchUI> SearchCancelled;
        public event Action<ChatUserSearchUI> FocusLost;
        /// <summary>
        /// The picked user; null when Enter was pressed with no matching user.
        /// </summary>
        public event Action<ChatUserSearchUI, ChatUserInfo> UserSelected;

        private readonly List<ChatUserInfo> _searchableUsers = new List<ChatUserInfo>();
        private readonly List<ChatUserInfo> _results = new List<ChatUserInfo>();
        private readonly List<Button> _resultRows = new List<Button>();

        private void Awake()
        {
            _searchInput.onValueChanged.AddListener(OnSearchTextChanged);
            _searchInput.onSubmit.AddListener(OnSearchSubmitted);
            _searchInput.onDeselect.AddListener(OnSearchDeselected);
            _cancelButton.onClick.AddListener(Cancel);
        }

        private void OnEnable()
        {
            // Each opening starts with an empty query, which lists every searchable user.
            _searchInput.SetTextWithoutNotify("");
            UpdateResults();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
            }
        }

        public void ClearSearchableUsers()
        {
            _searchableUsers.Clear();
            UpdateResults();
        }

        public void SetSearchableUsers(ChatUserInfo[] users)
        {
            _searchableUsers.Clear();
            AddSearchableUsers(users, true);
        }

        /// <summary>
        /// Users already searchable are not added twice; updateResults re-runs the current search.
        /// </summary>
        public void AddSearchableUsers(ChatUserInfo[] users, bool updateResults)
        {
            foreach (ChatUserInfo user in users)
            {
                if (!_searchableUsers.Contains(user))
                {
                    _searchableUsers.Add(user);
                }
            }
            if (updateResults)
            {
                UpdateResults();
            }
        }

        public void RemoveSearchableUser(ChatUserInfo user)
        {
            _searchableUsers.Remove(user);
            UpdateResults();
        }

        public void FocusInput()
        {
            _searchInput.Select();
            _searchInput.ActivateInputField();
        }

        private void Cancel()
        {
            SearchCancelled?.Invoke(this);
        }

        private void OnSearchTextChanged(string text)
        {
            UpdateResults();
        }

        private void OnSearchSubmitted(string text)
        {
            UserSelected?.Invoke(this, _results.Count > 0 ? _results[0] : null);
        }

        private void OnSearchDeselected(string text)
        {
            // A pick closes the search before the field reports losing focus.
            if (!gameObject.activeInHierarchy) { return; }
            StartCoroutine(FocusLostRoutine());
        }

        /// <summary>
        /// A press on a result row takes the focus from the field before the row's click arrives on
        /// release, so the loss counts only once the pointer is up, a frame later, and nothing was
        /// picked (a pick closes the search, which stops this routine).
        /// </summary>
        private IEnumerator FocusLostRoutine()
        {
            yield return new WaitWhile(() => Input.GetMouseButton(0));
            yield return null;
            if (!_searchInput.isFocused)
            {
                FocusLost?.Invoke(this);
            }
        }

        /// <summary>
        /// Case-insensitive match of the trimmed query against name or ID, sorted by name.
        /// </summary>
        private void UpdateResults()
        {
            string query = _searchInput.text.Trim();

            _results.Clear();
            _results.AddRange(_searchableUsers
                .Where(u => query.Length == 0
                    || u.NameOrID.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || u.ID.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(u => u.NameOrID, StringComparer.OrdinalIgnoreCase));

            foreach (Button row in _resultRows)
            {
                Destroy(row.gameObject);
            }
            _resultRows.Clear();

            foreach (ChatUserInfo user in _results)
            {
                Button row = Instantiate(_resultPrefab, _resultsParent);
                row.gameObject.SetActive(true);
                row.GetComponentInChildren<TMP_Text>().text = "<b>" + user.NameOrID + "</b> (" + user.ID + ")";
                row.onClick.AddListener(() => UserSelected?.Invoke(this, user));
                _resultRows.Add(row);
            }
        }
    }
}
