/*
 * Releases a waiter by setting its event for each reply passed in; it records nothing and returns
 * true.
 */
using System.Threading;

namespace Nimbus
{
	class DeleteCalResultParser : Parser
	{
		ManualResetEventSlim trigger;
		public DeleteCalResultParser(ManualResetEventSlim eventToTrigger) : base(@"fsys: delcal: deleted")
		{
			trigger = eventToTrigger;
		}

		public override bool ParseCommand(string contents)
		{
			trigger.Set();
			return true;
		}
	}
}
