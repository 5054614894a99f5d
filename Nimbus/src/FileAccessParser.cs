/*
 * Reports whether a save was accepted: ok starts true and turns false if the reply contains
 * "denied". The event is set for any reply.
 */
using System;
using System.Linq;
using System.Threading;

namespace Nimbus
{
	class FileAccessParser : Parser
	{
		private ManualResetEvent trigger;
		public bool ok;
		public FileAccessParser(ManualResetEvent eventToTrigger) : base(@"^fsys: save: RTR")
		{
			this.ok = true;
			this.trigger = eventToTrigger;
		}

		public override bool ParseCommand(string contents)
		{
			if (contents.Contains("denied"))
			{
				ok = false;
			}
			this.trigger.Set();
			return true;
		}
	}
}
