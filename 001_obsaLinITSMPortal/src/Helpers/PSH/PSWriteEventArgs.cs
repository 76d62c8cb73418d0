/*
 * Carries one piece of host output text together with its MessageKindEnum kind, as passed on by
 * the host's PSWrite event.
 */
using System;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public class PSWriteEventArgs : EventArgs
    {
        private string message;

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        private MessageKindEnum messageKind;

        public MessageKindEnum MessageKind
        {
            get { return messageKind; }
            set { messageKind = value; }
        }

        /// <summary>
        /// Both values are stored as given; neither null nor an empty message is rejected.
        /// </summary>
        public PSWriteEventArgs(string message, MessageKindEnum messageKind)
        {
            this.Message = message;
            this.MessageKind = messageKind;
        }
    }
}
