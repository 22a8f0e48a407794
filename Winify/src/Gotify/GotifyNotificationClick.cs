/*
 * Click action of a notification serialized as url. It starts empty rather than null, and only a
 * changed string raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Winify.Gotify
{
  public class GotifyNotificationClick : INotifyPropertyChanged
  {
    [JsonProperty(PropertyName = "url")]
    public string Url
    {
      get => _url;
      set
      {
        if (value == _url)
        {
          return;
        }

        _url = value;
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

    string _url = string.Empty;
  }
}
