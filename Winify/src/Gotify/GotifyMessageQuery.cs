/*
 * Shape of a paged message listing: a paging block plus an array of incoming messages.
 */
using Newtonsoft.Json;
using Winify.Properties;

namespace Winify.Gotify
{
  public class GotifyMessageQuery
  {
    [JsonProperty(PropertyName = "paging")]
    public GotifyPaging Paging { get; set; }
    [JsonProperty(PropertyName = "messages")]
    public GotifyMessageIncoming[] Messages { get; set; }
  }
}
