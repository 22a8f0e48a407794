/*
 * Serializable extras block of a message that maps the namespaced JSON keys client::display and
 * client::notification onto two sub-objects. Both start as fresh default instances, so a newly
 * built message carries them unless a caller sets them to null. Each setter raises PropertyChanged
 * only when the reference changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Winify.Properties;

#nullable enable

namespace Winify.Gotify
{
  public class GotifyMessageExtras : INotifyPropertyChanged
  {
    [JsonProperty(PropertyName = "client::display")]
    public GotifyMessageExtrasClientDisplay? GotifyMessageExtrasClientDisplay
    {
      get => _gotifyMessageExtrasClientDisplay;
      set
      {
        // The display class does not override Equals, so this compares references. Assigning a
        // different instance with identical content still raises PropertyChanged.
        if (Equals(value, _gotifyMessageExtrasClientDisplay))
        {
          return;
        }

        _gotifyMessageExtrasClientDisplay = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "client::notification")]
    public GotifyMessageExtrasClientNotification? GotifyMessageExtrasClientNotification
    {
      get => _gotifyMessageExtrasClientNotification;
      set
      {
        // Same reference comparison: the notification class does not override Equals either.
        if (Equals(value, _gotifyMessageExtrasClientNotification))
        {
          return;
        }

        _gotifyMessageExtrasClientNotification = value;
        OnPropertyChanged();
      }
    }

#nullable enable
    /// <summary>
    /// Initialized non-null so a fresh instance serializes both keys with default contents, for
    /// example contentType text/plain. Setting null is allowed by the nullable type.
    /// </summary>
    GotifyMessageExtrasClientDisplay? _gotifyMessageExtrasClientDisplay =
      new GotifyMessageExtrasClientDisplay();

    GotifyMessageExtrasClientNotification? _gotifyMessageExtrasClientNotification
      = new GotifyMessageExtrasClientNotification();

    [UsedImplicitly]
    public GotifyMessageExtras() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(
      [CallerMemberName] string? propertyName = null)
    {
      PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(propertyName));
    }
  }
}
