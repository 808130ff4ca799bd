/*
 * Test harness for ChatUserSearchUI. Start loads twenty fixed users and shows the search panel.
 * Whichever event ends the search hides the panel and writes a line to the serialized result
 * field, so the outcome can be read in the Inspector. Losing focus is handled the same as
 * cancelling.
 */
using Spaces.Chat;
using UnityEngine;

namespace Spaces.Testing
{
    public class ChatUserSearchTest : MonoBehaviour
    {
        [SerializeField] private ChatUserSearchUI searchUI;

        /// <summary>
        /// Handlers are attached here and removed in OnDisable. Start runs after the first
        /// OnEnable, so the events are wired before the panel appears.
        /// </summary>
        private void OnEnable()
        {
            searchUI.SearchCancelled += OnSearchCancelled;
            searchUI.FocusLost += OnSearchCancelled;
            searchUI.UserSelected += OnUserSelected;
        }

        private void OnDisable()
        {
            searchUI.SearchCancelled -= OnSearchCancelled;
            searchUI.FocusLost -= OnSearchCancelled;
            searchUI.UserSelected -= OnUserSelected;
        }

        private void OnUserSelected(ChatUserSearchUI uI, ChatUserInfo info)
        {
            // Example: picking the third entry gives "User: userC#1234 Name: C user".
            result = "User: " + info.ID + " Name: " + info.Name;
            searchUI.gameObject.SetActive(false);
        }

        private void OnSearchCancelled(ChatUserSearchUI uI)
        {
            result = "Cancelled search";
            searchUI.gameObject.SetActive(false);
        }

        /// <summary>
        /// Entries cover edge cases for search and display: two users sharing the name Same, a
        /// multi-line name, symbols, a name shaped like an id, a very long name, and names with
        /// surrounding spaces or tabs. The rest are plain names.
        /// </summary>
        [SerializeField] private ChatUserInfo[] users = new[]
        {
            new ChatUserInfo("userA#1234", "A user"),
            new ChatUserInfo("userB#1234", "A user2"),
            new ChatUserInfo("userC#1234", "C user"),
            new ChatUserInfo("userD#1234", "Same"),
            new ChatUserInfo("userE#1234", "Same"),
            new ChatUserInfo("userF#1234", "Multi\r\nline\r\nname"),
            new ChatUserInfo("userG#1234", "$µmb0#:ls"),
            new ChatUserInfo("userH#1234", "user#1234"),
            new ChatUserInfo("userI#1234",
                "Long name@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@"),
            new ChatUserInfo("userJ#1234", "  untrimmed string  "),
            new ChatUserInfo("userK#1234", "\ttab\ttab"),
            new ChatUserInfo("userL#1234", "L user"),
            new ChatUserInfo("userM#1234", "M user"),
            new ChatUserInfo("userN#1234", "N user"),
            new ChatUserInfo("userO#1234", "O user"),
            new ChatUserInfo("userP#1234", "P user"),
            new ChatUserInfo("userQ#1234", "Q user"),
            new ChatUserInfo("userR#1234", "R user"),
            new ChatUserInfo("userS#1234", "S user"),
            new ChatUserInfo("userT#1234", "T user"),
        };

        [SerializeField] private string result = "";

        private void Start()
        {
            searchUI.AddSearchableUsers(users, true);
            searchUI.gameObject.SetActive(true);
        }
    }
}
