/*
 * Immutable progress notice holding a message and an integer progress value, both set once by the
 * constructor.
 */
using System;

namespace Garrador.Yawr.ShoutCast
{
    public class UpdateProgressEventArgs : EventArgs
    {
        string updateMessageValue = string.Empty;
        int updateProgressValue = 0;

        public string UpdateMessageValue
        {
            get { return updateMessageValue; }
        }

        public int UpdateProgressValue
        {
            get { return updateProgressValue; }
        }

        /// <summary>
        /// The progress value is stored as given with no range check, so callers decide its scale.
        /// </summary>
        public UpdateProgressEventArgs(string updateMessage, int updateProgress)
        {
            this.updateMessageValue = updateMessage;
            this.updateProgressValue = updateProgress;
        }
    }
}
