/*
 * Request subtype named CheckHealth. Type has no setter and no constructor assigns it, so
 * instances built in code hold 0.
 */
namespace Winify.IoT.Actions.Requests
{
  public class CheckHealth : Request
  {
    public int Type { get; }
    public override string Name { get; } = nameof(CheckHealth);
  }
}
