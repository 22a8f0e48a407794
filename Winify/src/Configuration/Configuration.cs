using System.ComponentModel;
using System.Runtime.CompilerServices;

#nullable enable
namespace Winify.Configuration
{
  /// <summary>
  /// The settings the search engine reads: how long OCR text of images is cached, and how long the
  /// user must be idle and how busy the processor may be before indexing starts.
  /// </summary>
  public class Configuration : INotifyPropertyChanged
  {
    public int ImageCacheMinutes
    {
      get => _imageCacheMinutes;
      set
      {
        if (value == _imageCacheMinutes) return;
        _imageCacheMinutes = value;
        OnPropertyChanged();
      }
    }

    public int IndexStartMinutes
    {
      get => _indexStartMinutes;
      set
      {
        if (value == _indexStartMinutes) return;
        _indexStartMinutes = value;
        OnPropertyChanged();
      }
    }

    public float IndexStartCPUThreshold
    {
      get => _indexStartCPUThreshold;
      set
      {
        if (value == _indexStartCPUThreshold) return;
        _indexStartCPUThreshold = value;
        OnPropertyChanged();
      }
    }

    int _imageCacheMinutes = 60;
    int _indexStartMinutes = 5;
    float _indexStartCPUThreshold = 10;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(
      [CallerMemberName] string? propertyName = null)
    {
      PropertyChanged?.Invoke(this,
        new PropertyChangedEventArgs(propertyName));
    }
  }
}
