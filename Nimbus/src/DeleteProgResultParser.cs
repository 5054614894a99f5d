/*
 * Releases a waiter by setting its event for each reply passed in; it records nothing and returns
 * true.
 */
using System.Threading;

namespace Nimbus
{
	class DeleteProgResultParser : Parser
	{
		ManualResetEventSlim trigger;
		public DeleteProgResultParser(ManualResetEventSlim eventToTrigger) : base(@"fsys: delprog: deleted")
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
