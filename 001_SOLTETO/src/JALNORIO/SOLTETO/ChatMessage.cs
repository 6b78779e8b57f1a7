/*
 * Wraps one chat line and classifies it once, when constructed, by a case-sensitive prefix. Text
 * starting "[Error]" becomes Error, text starting "[Done]" becomes Done, and anything else is
 * Normal; the cell view colours the line by this type.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class ChatMessage
    {
        public string commandTexts;
        public MessageType type;

        public ChatMessage(string text)
        {
            commandTexts = text;
            type = DetectType(text);
        }

        private MessageType DetectType(string message)
        {
            if (message.StartsWith("[Error]"))
                return MessageType.Error;
            if (message.StartsWith("[Done]"))
                return MessageType.Done;
            return MessageType.Normal;
        }

        public enum MessageType { Normal, Error, Done}
    }
}
