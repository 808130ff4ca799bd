using TMPro;
using UnityEngine;

namespace Spaces.Chat
{
    /// <summary>
    /// One message row of the chat view: sender, time and text, coloured with the view's colour for
    /// system messages, private messages received or sent, and public messages.
    /// </summary>
    public class ChatMessageUI : MonoBehaviour
    {
        [SerializeField] private TMP_Text _nameText;
        [SerializeField] private TMP_Text _timeText;
        [SerializeField] private TMP_Text _messageText;

        public void Initialize(ChatController controller, ChatMessagesViewUI view, ChatMessage message)
        {
            Color color;
            if (message.MessageTarget == MessageTarget.None)
            {
                // Local system messages (ChatController.AddSystemMessage) carry no target.
                color = view.systemMessageColor;
            }
            else if (message.MessageTarget == MessageTarget.SpecificUser)
            {
                color = message.Sender == controller.LocalUserInfo ? view.privateMessageSentColor : view.privateMessageColor;
            }
            else
            {
                color = view.publicMessageColor;
            }

            _nameText.text = message.Sender.NameOrID;
            _timeText.text = message.ReceivedTimeString;
            _messageText.text = message.Text;

            _nameText.color = color;
            _timeText.color = color;
            _messageText.color = color;
        }
    }
}
