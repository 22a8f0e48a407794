/*
 * Body of an outgoing message, serialized under the keys title, message and extras. All three
 * start null until assigned.
 */
using Newtonsoft.Json;
using Winify.Properties;

namespace Winify.Gotify
{
  public class GotifyMessageOutgoing
  {
    [JsonProperty(PropertyName = "title")]
    public string Title { get; set; }
    [JsonProperty(PropertyName = "message")]
    public string Message { get; set; }
    [JsonProperty(PropertyName = "extras")]
    public GotifyMessageExtras Extras { get; set; }
  }
}
