/*
 * Reads the bootloader version from a reply, then sets the event so a waiter can read bootVer,
 * which stays -1 until then.
 */
using System;
using System.Threading;

namespace Nimbus
{
	class BootloaderVersionParser : Parser
	{
		public int bootVer;

		ManualResetEventSlim eventToTrigger;
		public BootloaderVersionParser(ManualResetEventSlim trigger) : base("bootver:")
		{
			bootVer = -1;
			eventToTrigger = trigger;
		}

		public override bool ParseCommand(string contents)
		{
			// Skips the 8 characters of "bootver:", so "bootver:12" gives 12. Text that is not a
			// number throws before the event is set.
			bootVer = Convert.ToInt32(contents.Substring(8, contents.Length - 8));
			eventToTrigger.Set();
			return true;
		}

	}
}
