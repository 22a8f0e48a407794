/*
 * Update body for an application, with defaultPriority, description and name under their JSON
 * keys. It shares the GotifyUpdateApplication base with the success and failure shapes. Each
 * setter skips a value equal to the stored one and otherwise raises PropertyChanged, named by
 * CallerMemberName. The strings start empty and the priority starts at 0, so an untouched instance
 * serializes an empty name and description with priority 0.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Winify.Properties;
#nullable enable
namespace Winify.Gotify
{
  public class GotifyUpdateApplicationRequest : GotifyUpdateApplication,
    INotifyPropertyChanged
  {
    [JsonProperty(PropertyName = "defaultPriority")]
    public int DefaultPriority
    {
      get => _defaultPriority;
      set
      {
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
        // Ordinal string comparison, so only a different text raises PropertyChanged.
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
        if (value == _name)
        {
          return;
        }

        _name = value;
        OnPropertyChanged();
      }
    }

    string _description = string.Empty;
    string _name = string.Empty;

    [UsedImplicitly]
    public GotifyUpdateApplicationRequest() { }

    /// <summary>
    /// Explicit 0 equals the int default, so an unset priority is sent as 0.
    /// </summary>
    int _defaultPriority = 0;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(
      [CallerMemberName] string? propertyName = null)
    {
      PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(propertyName));
    }
  }
}
