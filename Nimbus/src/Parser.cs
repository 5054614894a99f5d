/*
 * Base for reply handlers: a stored pattern string plus an abstract ParseCommand.
 */
namespace Nimbus
{
  public abstract class Parser
  {
    public string RegexMatch { get; set; }

    protected Parser(string regex)
    {
      RegexMatch = regex;
    }

    public abstract bool ParseCommand(string contents);
  }
}
