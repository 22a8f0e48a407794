/*
 * Empty base type that lets the request, success and failure shapes share one static type.
 */
#nullable enable
namespace Winify.Gotify
{
  public class GotifyUpdateApplication
  {
  }
}
