using System;
using Newtonsoft.Json;

namespace Winify.Gotify
{
  /// <summary>
  /// A message read from the server. Extras starts non-null, so a message without extras is
  /// text/plain.
  /// </summary>
  public class GotifyMessageIncoming
  {
    [JsonProperty(PropertyName = "id")]
    public int Id { get; set; }
    [JsonProperty(PropertyName = "appid")]
    public int AppId { get; set; }
    [JsonProperty(PropertyName = "title")]
    public string Title { get; set; }
    [JsonProperty(PropertyName = "message")]
    public string Message { get; set; }
    [JsonProperty(PropertyName = "date")]
    public DateTime Date { get; set; }
    [JsonProperty(PropertyName = "extras")]
    public GotifyMessageExtras Extras { get; set; } = new GotifyMessageExtras();
  }
}
