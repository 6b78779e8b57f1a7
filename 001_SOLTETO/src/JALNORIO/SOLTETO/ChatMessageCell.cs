/*
 * Shows one ChatMessage in a recycled scroll-list row. ConfigureCell copies the text and picks red
 * for Error, green for Done and white otherwise. ResetState returns the row to empty white text,
 * so a reused row carries nothing from its last message.
 */
using PolyAndCode.UI;
using UnityEngine;
using TMPro;

namespace JALNORIO.SOLTETO
{
    public class ChatMessageCell: MonoBehaviour, ICell
    {
        [SerializeField] private TextMeshProUGUI messageText;

        public void ConfigureCell(ChatMessage data)
        {
            messageText.text = data.commandTexts;
            switch (data.type)
            {
                case ChatMessage.MessageType.Error:
                    messageText.color = Color.red;
                    break;
                case ChatMessage.MessageType.Done:
                    messageText.color = Color.green;
                    break;
                default:
                    messageText.color = Color.white;
                    break;
            }
        }
        public void ResetState()
        {
            messageText.text = string.Empty;
            messageText.color = Color.white;
        }
    }
}
