using Newtonsoft.Json;

namespace Winify.Gotify
{
  /// <summary>
  /// An application as the server lists it.
  /// </summary>
  public class GotifyApplication
  {
    [JsonProperty(PropertyName = "id")]
    public int Id { get; set; }
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }
  }
}
