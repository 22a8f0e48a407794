/*
 * Event data carrying a GotifyConnection and the GotifyHealthType of the event, both read-only
 * once constructed.
 */
using System;

namespace Winify.Gotify
{
  public class GotifyHealthEventArgs : EventArgs
  {
    public GotifyHealthEventArgs(GotifyConnection gotifyConnection,
      GotifyHealthType type)
    {
      Connection = gotifyConnection;
      Type = type;
    }

    public GotifyConnection Connection { get; }
    public GotifyHealthType Type { get; }
  }
}
