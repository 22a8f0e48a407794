namespace Winify.Servers
{
  /// <summary>
  /// A Gotify server: its name, its URL and the user name and password for HTTP basic
  /// authentication.
  /// </summary>
  public class Server
  {
    public string Name { get; set; }
    public string Url { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
  }
}
