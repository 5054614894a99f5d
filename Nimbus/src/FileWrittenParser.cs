/*
 * Sets the given event for each reply passed in, releasing anyone waiting for a file write to
 * finish.
 */
using System.Threading;

namespace Nimbus
{
	class FileWrittenParser : Parser
	{
		ManualResetEvent trigger;
		public FileWrittenParser(ManualResetEvent eventToTrigger) : base(@"^fsys: save: file")
		{
			this.trigger = eventToTrigger;
		}

		public override bool ParseCommand(string contents)
		{
			this.trigger.Set();
			return true;
		}
	}
}
