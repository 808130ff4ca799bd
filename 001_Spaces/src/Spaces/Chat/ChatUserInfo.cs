/*
 * Holds a chat user's fixed ID and editable name, raising nameChanged only on real name changes,
 * and falls back to the ID when the name is empty.
 */
namespace Spaces.Chat
{
    public class ChatUserInfo
    {
        public string ID { get; private set; }

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value)
                    return;
                _name = value;
                nameChanged?.Invoke(this);
            }
        }
        public event System.Action<ChatUserInfo> nameChanged;

        public string NameOrID => string.IsNullOrEmpty(_name) ? ID : _name;

        public ChatUserInfo(string iD) { ID = iD; }
        /// <summary>
        /// Sets the field directly, so construction never raises nameChanged.
        /// </summary>
        public ChatUserInfo(string iD, string name) { ID = iD; _name = name; }
    }
}
