/*
 * Successful reply shape for an application update, holding its id, name, description, default
 * priority, image, internal flag, last-used value and token under lowercase JSON keys. It derives
 * from the empty GotifyUpdateApplication alongside the request and failure shapes, so it can be
 * held as that same base type. Every setter compares with the stored value and raises
 * PropertyChanged, named by CallerMemberName, only on a change. Defaults are empty strings,
 * priority 0, id -1 and internal false, so keys missing from a reply leave these values in place.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Winify.Properties;
#nullable enable
namespace Winify.Gotify
{
  public class GotifyUpdateApplicationSuccess : GotifyUpdateApplication,
    INotifyPropertyChanged
  {
    [JsonProperty(PropertyName = "defaultPriority")]
    public int DefaultPriority
    {
      get => _defaultPriority;
      set
      {
        // Int comparison, so a repeated value raises no event.
        if (value == _defaultPriority)
        {
          return;
        }

        _defaultPriority = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "description")]
    public string Description
    {
      get => _description;
      set
      {
        if (value == _description)
        {
          return;
        }

        _description = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "name")]
    public string Name
    {
      get => _name;
      set
      {
        // Ordinal string equality, so setting the same name again raises no event.
        if (value == _name)
        {
          return;
        }

        _name = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "id")]
    public int Id
    {
      get => _id;
      set
      {
        if (value == _id)
        {
          return;
        }

        _id = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "image")]
    public string Image
    {
      get => _image;
      set
      {
        if (value == _image)
        {
          return;
        }

        _image = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "internal")]
    public bool Internal
    {
      get => _internal;
      set
      {
        if (value == _internal)
        {
          return;
        }

        _internal = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Kept as the raw JSON string; no date parsing happens here.
    /// </summary>
    [JsonProperty(PropertyName = "lastUsed")]
    public string LastUsed
    {
      get => _lastUsed;
      set
      {
        if (value == _lastUsed)
        {
          return;
        }

        _lastUsed = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// The token is held as a plain string and is serialized back out like any other property.
    /// </summary>
    [JsonProperty(PropertyName = "token")]
    public string Token
    {
      get => _token;
      set
      {
        if (value == _token)
        {
          return;
        }

        _token = value;
        OnPropertyChanged();
      }
    }

    string _description = string.Empty;
    string _name = string.Empty;
    int _defaultPriority = 0;
    /// <summary>
    /// Starts at -1 rather than 0, so a reply with no id key is distinguishable from an id of 0.
    /// </summary>
    int _id = -1;
    string _image = string.Empty;
    /// <summary>
    /// False matches the bool default, so an absent internal key reads as false.
    /// </summary>
    bool _internal = false;
    string _lastUsed = string.Empty;
    string _token = string.Empty;

    [UsedImplicitly]
    public GotifyUpdateApplicationSuccess() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(
      [CallerMemberName] string? propertyName = null)
    {
      PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(propertyName));
    }
  }
}
