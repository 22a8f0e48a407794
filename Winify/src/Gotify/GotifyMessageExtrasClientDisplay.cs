/*
 * Display hint serialized as contentType, defaulting to text/plain. Unlike its sibling types it is
 * a plain property that raises no change notification.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Winify.Properties;

namespace Winify.Gotify
{
  public class GotifyMessageExtrasClientDisplay
  {
    string _contentType = "text/plain";

    [JsonProperty(PropertyName = "contentType")]
    public string ContentType
    {
      get => _contentType;
      set => _contentType = value;
    }
    
    [UsedImplicitly]
    public GotifyMessageExtrasClientDisplay() { }
  }
}
