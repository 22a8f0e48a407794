/*
 * Reply carrying a GotifyHealth. Its Name is fixed to CheckHealth, the discriminator Reply's
 * converter matches.
 */
using Winify.Gotify;

namespace Winify.IoT.Actions.Replies
{
  public class CheckHealth : Reply
  {
    public GotifyHealth Health { get; }
    public override string Name { get; } = nameof(CheckHealth);

    public CheckHealth(GotifyHealth health)
    {
      Health = health;
    }
  }
}
