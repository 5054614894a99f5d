using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Nimbus
{
	/// <summary>
	/// Sets the trigger once waitedBytes has arrived as a run of consecutive bytes; returns false
	/// for bytes taken as part of the match.
	/// </summary>
	public class ByteStreamWaiter : IByteParser
	{
		List<byte> waitedBytes;
		int matchIndex = 0;
		ManualResetEvent trigger;
		public ByteStreamWaiter(List<byte> bytesStreamToWait, ManualResetEvent eventToTrigger)
		{
			waitedBytes = bytesStreamToWait;
			matchIndex = 0;
			trigger = eventToTrigger;
		}

		public bool ParseCharacter(byte character)
		{
			// An empty waitedBytes list throws here.
			if(character == waitedBytes[matchIndex])
			{
				matchIndex++;
				// After a full match the next byte starts a new match.
				if (matchIndex == waitedBytes.Count)
				{
					trigger.Set();
					matchIndex = 0;
				}
				return false;
			}
			// After a mismatch only the current byte is tried as a new start, so overlapping
			// prefixes are not fully handled.
			matchIndex = 0;
			// check if this can begin the match
			if (character == waitedBytes[matchIndex])
			{
				matchIndex++;
				return false;
			}
			return true;
		}
	}
}
