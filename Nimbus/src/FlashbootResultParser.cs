/*
 * Sets the given event for each reply passed in, releasing anyone waiting for the boot-info flash.
 */
using System.Threading;

namespace Nimbus
{
	class FlashbootResultParser : Parser
	{
		ManualResetEventSlim trigger;
		public FlashbootResultParser(ManualResetEventSlim eventToTrigger) : base(@"Bootinfo flashed.")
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
