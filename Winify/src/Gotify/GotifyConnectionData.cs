/*
 * Immutable pair of a raw byte payload and a Server, both stored as the given references with no
 * null checks.
 */
using System.IO.Hashing;
using Winify.Servers;

namespace Winify.Gotify
{
  public class GotifyConnectionData
  {
    public byte[] Payload { get; }
    public Server Server { get; }

    public GotifyConnectionData(byte[] payload, Server server)
    {
      Payload = payload;
      Server = server;
    }
  }
}
