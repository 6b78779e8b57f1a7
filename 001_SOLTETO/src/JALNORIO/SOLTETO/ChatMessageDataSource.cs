/*
 * Holds the chat history and feeds it to a recyclable scroll view. Start registers this component
 * as the view's data source, and the view then asks for the item count and for rows by index. Each
 * added message reloads the list and then scrolls to the newest line.
 */
using System.Collections;
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class ChatMessageDataSource: MonoBehaviour, IRecyclableScrollRectDataSource
    {
        public List<ChatMessage> messages = new List<ChatMessage>();
        public RecyclableScrollRect scrollRect;

        private void Start()
        {
            scrollRect.DataSource = this;
        }
        public void AddMessage(string text)
        {
            messages.Add(new ChatMessage(text));
            if (scrollRect == null)
                return;
            scrollRect.ReloadData();
            StartCoroutine(ScrollToBottom());
        }
        private IEnumerator ScrollToBottom()
        {
            // 改 WaitForEndOfFrame() 兩次，確保 cell 已配置完成
            yield return new WaitForEndOfFrame();
            Canvas.ForceUpdateCanvases();
            yield return new WaitForEndOfFrame();

            if (scrollRect != null)
            {
                // Zero is the bottom of the vertical range, where the latest message sits.
                scrollRect.verticalNormalizedPosition = 0f;
            }
        }
        public int GetItemCount()
        {
            return messages.Count;
        }
        public void SetCell(ICell cell, int index)
        {
            var itemCell = cell as ChatMessageCell;
            itemCell.ConfigureCell(messages[index]);
        }
    }

}
