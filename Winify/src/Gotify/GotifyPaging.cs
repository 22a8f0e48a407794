/*
 * Paging block of a listing with the keys size, since, limit and next. Next is a string, while the
 * other three are ints.
 */
using Newtonsoft.Json;
using Winify.Properties;

namespace Winify.Gotify
{
  public class GotifyPaging
  {
    [JsonProperty(PropertyName = "size")]
    public int Size { get; set; }
    [JsonProperty(PropertyName = "since")]
    public int Since { get; set; }
    [JsonProperty(PropertyName = "next")]
    public string Next { get; set; }
    [JsonProperty(PropertyName = "limit")] 
    public int Limit { get; set; }
  }
}
