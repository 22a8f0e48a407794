namespace Winify.Announcements
{
  /// <summary>
  /// The saved announcement settings, handed on with the servers when settings are saved.
  /// </summary>
  public class Announcements
  {
  }
}
