namespace Winify.Gotify
{
  /// <summary>
  /// The kind of health change a connection reports.
  /// </summary>
  public enum GotifyHealthType
  {
    Healthy,
    Unhealthy
  }
}
