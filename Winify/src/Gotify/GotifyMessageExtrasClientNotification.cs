/*
 * Notification extras with a click target and a big image URL under the JSON keys click and
 * bigImageUrl, raising PropertyChanged when either changes. Nullable annotations are not enabled
 * here, so the string and event declarations are nullability-oblivious.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Winify.Gotify
{
  public class GotifyMessageExtrasClientNotification : INotifyPropertyChanged
  {
    [JsonProperty(PropertyName = "click")]
    public GotifyNotificationClick Click
    {
      get => _click;
      set
      {
        // GotifyNotificationClick does not override Equals, so only a different instance counts as
        // a change.
        if (Equals(value, _click))
        {
          return;
        }

        _click = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "bigImageUrl")]
    public string BigImageUrl
    {
      get => _bigImageUrl;
      set
      {
        if (value == _bigImageUrl)
        {
          return;
        }

        _bigImageUrl = value;
        OnPropertyChanged();
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(
      [CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starts as a fresh click object with an empty Url, so Click is non-null until assigned.
    /// </summary>
    GotifyNotificationClick _click = new GotifyNotificationClick();
    string _bigImageUrl = string.Empty;
  }
}
