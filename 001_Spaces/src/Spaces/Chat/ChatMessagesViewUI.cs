/*
 * Shows the chat controller's messages as a scrolling list of prefab rows, capped at maxMessages.
 * While enabled it listens for messagesReceived. On enable it first catches up on messages that
 * arrived while it was off, using _lastProcessedMessage as the index of the last one already
 * shown. AppendMessages destroys the oldest rows to make room, creates rows for the new messages
 * and forces a layout rebuild, so the view can then be scrolled to the newest entry.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Chat
{
    public class ChatMessagesViewUI : MonoBehaviour
    {
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private RectTransform _contentParent;
        [SerializeField] private ChatMessageUI _textMessagePrefab;

        public Color privateMessageColor = new Color(1f, 0f, 0f);
        public Color privateMessageSentColor = new Color(0f, 0.5f, 1f);
        public Color publicMessageColor = new Color(1f, 1f, 0.5f);
        public Color systemMessageColor = new Color(0.7f, 0.7f, 0.7f);

        public int maxMessages = 50;

        private ChatController _chatController;
        private System.Collections.Generic.List<ChatMessageUI> _messageInstances = new System.Collections.Generic.List<ChatMessageUI>();

        /// <summary>
        /// Index into ChatMessages of the last message turned into a row. The value -1 means none
        /// yet, so the first enable treats the whole list as new. The value persists across disable
        /// and enable because no handler runs while the view is off.
        /// </summary>
        int _lastProcessedMessage = -1;

        void OnEnable()
        {
            _chatController = ChatController.Instance;
            _chatController.messagesReceived += OnMessagesReceived;
            if (_chatController.ChatMessages.Count >= _lastProcessedMessage)
            {
                // Example: with 120 stored messages and nothing shown yet, toAppend is 120 - 1 -
                // (-1) = 120. That is above 50, so only the last 50 are taken.
                int toAppend = _chatController.ChatMessages.Count - 1 - _lastProcessedMessage;

                if (toAppend > maxMessages)
                {
                    AppendMessages(_chatController.ChatMessages.GetRange(_chatController.ChatMessages.Count - maxMessages, maxMessages).ToArray());
                }
                else
                {
                    AppendMessages(_chatController.ChatMessages.GetRange(_chatController.ChatMessages.Count - toAppend, toAppend).ToArray());
                }

                _lastProcessedMessage = _chatController.ChatMessages.Count - 1;
            }
            // A normalized position of 0 is the bottom of a ScrollRect, which puts the newest
            // message in view.
            _scrollRect.verticalNormalizedPosition = 0;
        }
        void OnDisable()
        {
            _chatController.messagesReceived -= OnMessagesReceived;
        }

        void OnMessagesReceived(ChatController controller, ChatMessage[] messages)
        {
            AppendMessages(messages);
            _lastProcessedMessage = controller.ChatMessages.Count - 1;
            _scrollRect.verticalNormalizedPosition = 0;
        }

        void AppendMessages(ChatMessage[] messages)
        {
            // Example with maxMessages 50: 45 rows plus 10 new makes 55, so the 5 oldest rows go
            // and all 10 are added. With 60 new messages, all 45 rows go and only the last 50 of
            // the 60 are created.
            int messageCount = _messageInstances.Count + messages.Length;

            if (messageCount > maxMessages)
            {
                // Destroy first remaining messages
                int destroyMsgCount = Mathf.Min(messageCount - maxMessages, _messageInstances.Count);
                int i;
                for (i = 0; i < destroyMsgCount; ++i)
                {
                    Destroy(_messageInstances[i].gameObject);
                }
                _messageInstances.RemoveRange(0, destroyMsgCount);
            }

            // Create messages that there's room for
            for (int i = messages.Length > maxMessages ? messages.Length - maxMessages : 0; i < messages.Length; ++i)
            {
                var newUI = Instantiate(_textMessagePrefab, _contentParent.transform);
                newUI.Initialize(_chatController, this, messages[i]);
                _messageInstances.Add(newUI);
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.transform as RectTransform);
        }
    }
}
