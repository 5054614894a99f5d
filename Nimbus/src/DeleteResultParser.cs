/*
 * Waits for the delete reply for one named file and stores its outcome in Result, which stays null
 * until a reply arrives. " deleted" gives true; anything else gives false.
 */
using System;
using System.Linq;
using System.Threading;

namespace Nimbus
{
	internal class DeleteResultParser : Parser
	{
	  private ManualResetEventSlim trigger;
		public bool? Result { get; set; }

		public DeleteResultParser(ManualResetEventSlim eventToTrigger, string filename) : base("")
		{
			// Slashes are trimmed because the pattern already accepts any number of leading
			// slashes.
			filename = filename.Trim('/', '\\');
			RegexMatch = @"fsys: del: [/\\]*" + filename + " (deleted|error)";
			trigger = eventToTrigger;
		}

		public override bool ParseCommand(string contents)
		{
			if (contents.Contains(" deleted"))
			{
				Result = true;
			}
			else
			{
				Result = false;
			}
			trigger.Set();
			return true;
		}
	}
}
