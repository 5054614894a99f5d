/*
 * Copies a device-reported debug mask into the DeviceConnection, taken from the third
 * space-separated field. For example, "debug: mask: 5" sets 5, while a missing field, non-numeric
 * text or 0 leaves it unchanged.
 */
using System;

namespace Nimbus
{
  public class DebugMaskParser : Parser
  {
    readonly DeviceConnection _connection;

    public DebugMaskParser(DeviceConnection connection) : base(@"^debug: mask:")
    {
      _connection = connection;
    }

    public override bool ParseCommand(string contents)
    {
      string[] fields = contents.Split(' ');
      int mask;
      if (fields.Length >= 3 && int.TryParse(fields[2], out mask) && mask != 0)
      {
        _connection.DebugMask = mask;
      }
      return true;
    }
  }
}
