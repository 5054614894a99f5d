using System.IO.Ports;
using System.Threading;

namespace Nimbus
{
  /// <summary>
  /// Byte parser used in the boot handshake to detect the device's boot ID character.
  /// </summary>
  public class BootModeCharacterWaiter : IByteParser
  {
    public bool ServiceBootReceived { get; set; }
    private ManualResetEvent trigger;
    
    
    public BootModeCharacterWaiter(ManualResetEvent eventToTrigger)
    {
      this.trigger = eventToTrigger;
      this.ServiceBootReceived = false;
    }

    /// <summary>
    /// Sets the event when the boot mode character '5' is received.
    /// </summary>
    /// <param name="character">Received byte</param>
    public bool ParseCharacter(byte character)
    {
      // 53 is the ASCII code of '5'.
      if (character == 53)
      {
        ServiceBootReceived = true;
        trigger.Set();
      }
      // True is returned for every byte, whether it matched or not.
      return true;
    }
  }
}
