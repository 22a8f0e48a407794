/*
 * Bindable model of a health report with two strings, Database and Health. Both are marked
 * Required.Always, so Newtonsoft.Json throws if either key is missing rather than leaving the
 * empty default. Each setter ignores a value equal to the current one and otherwise raises
 * PropertyChanged, named by CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Winify.Properties;

#nullable enable
namespace Winify.Gotify
{
  public class GotifyHealth : INotifyPropertyChanged
  {
    [JsonProperty(Required = Required.Always)]
    public string Database
    {
      get => _database;
      set
      {
        // Ordinal string equality, so setting the same text again raises no event.
        if (value == _database) return;
        _database = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(Required = Required.Always)]
    public string Health
    {
      get => _health;
      set
      {
        if (value == _health) return;
        _health = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Empty defaults keep the non-nullable properties non-null until a value is assigned.
    /// </summary>
    string _database = string.Empty;
    string _health = string.Empty;

    [UsedImplicitly]
    public GotifyHealth() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(
      [CallerMemberName] string? propertyName = null)
    {
      PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(propertyName));
    }
  }
}
