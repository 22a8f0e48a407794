/*
 * Error reply shape for an application update, read from the keys error, errorCode and
 * errorDescription. It derives from the empty GotifyUpdateApplication, so it can be held as the
 * same static type as the request and success shapes. Every setter compares with the stored value
 * and raises PropertyChanged, named by CallerMemberName, only on a change. Fields default to empty
 * strings and an error code of -1.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Winify.Properties;
#nullable enable
namespace Winify.Gotify
{
  public class GotifyUpdateApplicationFailure : GotifyUpdateApplication,
    INotifyPropertyChanged
  {
    [JsonProperty(PropertyName = "error")]
    public string Error
    {
      get => _error;
      set
      {
        if (value == _error)
        {
          return;
        }

        _error = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "errorCode")]
    public int ErrorCode
    {
      get => _errorCode;
      set
      {
        // Int comparison, so assigning the current code again raises no event.
        if (value == _errorCode)
        {
          return;
        }

        _errorCode = value;
        OnPropertyChanged();
      }
    }

    [JsonProperty(PropertyName = "errorDescription")]
    public string ErrorDescription
    {
      get => _errorDescription;
      set
      {
        if (value == _errorDescription)
        {
          return;
        }

        _errorDescription = value;
        OnPropertyChanged();
      }
    }

    string _error = string.Empty;
    /// <summary>
    /// Starts at -1 rather than 0, so a reply with no errorCode key keeps -1 and can be told apart
    /// from an explicit 0.
    /// </summary>
    int _errorCode = -1;
    string _errorDescription = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    [UsedImplicitly]
    public GotifyUpdateApplicationFailure() { }
    
    protected virtual void OnPropertyChanged(
      [CallerMemberName] string? propertyName = null)
    {
      PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(propertyName));
    }
  }
}
