/*
 * Turns tfc lines from the device into named callbacks. Single-line events and pongs are reported
 * at once. Metadata and programs lists arrive as begin/end blocks that are buffered and reported
 * whole when the end line comes. E1Manager passes its TfcCommandReplyOrEventCallback as the
 * callback, so each result surfaces as its TfcCommandReplyOrEventReceived event. The buffers
 * belong to the instance, so one parser must see a block's lines in order.
 */
using System;
using System.Linq;

namespace Brimerel.E1.TrayApplication
{
    public class TfcCommandReplyOrEventParser : Nimbus.Parser
    {
        public TfcCommandReplyOrEventParser(TfcCommandReplyOrEvent callback)
            : base("^tfc: ")
        {
            _callback = callback;
        }

        /// <summary>
        /// Buffers for the block in progress. A begin line empties them, and each body line is
        /// appended with its "tfc: ..." prefix and a newline.
        /// </summary>
        private string _metadata;
        private string _programsList;
        private string _tfcString = "tfc:";
        private TfcCommandReplyOrEvent _callback;

        /// <summary>
        /// Serialises the event and pong callbacks of this instance; the metadata and programs
        /// callbacks run outside it.
        /// </summary>
        private object infoLock = new object();

        /// <summary>
        /// Event, metadata and programs lines are told by their prefixes before any other tfc line
        /// holding "pong" counts as a pong, so a name in them that holds "pong", "metadata" or
        /// "event: " does not misroute them.
        /// </summary>
        public override bool ParseCommand(string contents)
        {
            // Check if it is an event
            if (contents.StartsWith(_tfcString + " event: "))
            {
                return ParseEvent(contents);
            }
            else if (contents.StartsWith(_tfcString + " metadata: "))
            {
                if (ParseMetadata(contents))
                {
                    _callback(_metadata);
                    return true;
                }
            }
            else if (contents.StartsWith(_tfcString + " programs: "))
            {
                if (ParseProgramsList(contents))
                {
                    _callback(_programsList);
                    return true;
                }
            }
            else if (contents.StartsWith(_tfcString) &&
                contents.Contains("pong"))
            {
                lock (infoLock)
                {
                    _callback("pong");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only on the end line, so begin and body lines produce no callback. An end
        /// with no begin before it sends whatever the buffer holds, which is null before any begin.
        /// </summary>
        private bool ParseMetadata(string contents)
        {
            if (contents.Contains("tfc: metadata: begin"))
            {
                _metadata = string.Empty;
                return false;
            }
            if (contents.Contains("tfc: metadata: end"))
            {
                return true;
            }

            _metadata += contents + Environment.NewLine;

            return false;
        }

        /// <summary>
        /// Same begin, body and end handling as ParseMetadata, for the programs block.
        /// </summary>
        private bool ParseProgramsList(string contents)
        {
            if (contents.Contains("tfc: programs: begin"))
            {
                _programsList = string.Empty;
                return false;
            }
            if (contents.Contains("tfc: programs: end"))
            {
                return true;
            }

            _programsList += contents + Environment.NewLine;

            return false;
        }

        /// <summary>
        /// Prefixes are tested in order. The two syncreq subtypes come before the exact bare
        /// "syncreq", which is reported as a programs request. "startwindow" is reported as
        /// "saved".
        /// </summary>
        private bool ParseEvent(string contents)
        {
            if (contents.StartsWith("tfc: event: signin"))
            {
                lock (infoLock)
                {
                    _callback("signin");
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: signout"))
            {
                lock (infoLock)
                {
                    _callback("signout");
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: cancel"))
            {
                lock (infoLock)
                {
                    _callback("cancel");
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: error:"))
            {
                lock (infoLock)
                {
                    int errorCode = -1;
                    try
                    {
                        // Takes the text after "tfc: event: error: " up to the next colon, so
                        // "tfc: event: error: 42: timeout" gives 42. A missing colon or a
                        // non-number throws.
                        var text = contents.Substring(contents.IndexOf("tfc: event: error: ") + "tfc: event: error: ".Length);
                        text = text.Substring(0, text.IndexOf(':'));
                        errorCode = int.Parse(text);
                    }
                    catch (Exception) { } // Default -1
                    _callback("error", null, errorCode);
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: startwindow"))
            {
                lock (infoLock)
                {
                    _callback("saved");
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: deleted"))
            {
                lock (infoLock)
                {
                    _callback("deleted");
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: unlinked"))
            {
                lock (infoLock)
                {
                    _callback("unlinked");
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: syncreq: metadata"))
            {
                lock (infoLock)
                {
                    _callback("syncreq metadata");
                }
                return true;
            }
            else if (contents.StartsWith("tfc: event: syncreq: programs"))
            {
                lock (infoLock)
                {
                    _callback("syncreq programs");
                }
                return true;
            }
            else if (contents == "tfc: event: syncreq")
            {
                lock (infoLock)
                {
                    _callback("syncreq programs");
                }
                return true;
            }
            return false;
        }
    }
}
