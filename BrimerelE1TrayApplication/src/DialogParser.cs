/*
 * Recognises lines that begin with "dialog: " and, on the first one, puts a placeholder "id" entry
 * into the dictionary given by the caller, which keeps sharing it.
 */
using System.Collections.Generic;
using Nimbus;

namespace Brimerel.E1.TrayApplication
{
    public class DialogParser: Parser
    {
        private string _dialogString = "dialog: ";
        private object infoLock = new object();
        #region properties
        public Dictionary<string, string> Data
        {
            get;
            private set;
        }
        #endregion

        public DialogParser(Dictionary<string, string> data)
            : base("^dialog:")
        {
            Data = data;
        }

        public override bool ParseCommand(string contents)
        {
            // The prefix includes the trailing space, so a bare "dialog:" returns false.
            if (contents.StartsWith(_dialogString))
            {
                lock (infoLock)
                {
                    // A placeholder is added only when no id exists yet, so an existing id is kept
                    // and later dialog lines change nothing.
                    if (!Data.ContainsKey("id"))
                        Data.Add("id", "<hotkey prompt>");

                }
                return true;
            }
            return false;
        }
    }
}
