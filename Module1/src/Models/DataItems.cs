using System.Collections.ObjectModel;

namespace Module1.Models {
  /// <summary>
  /// Observable so bindings see items added or removed.
  /// </summary>
  public class DataItems : ObservableCollection<DataItem> {
    /// <summary>
    /// Initializes a new instance of the <see cref="DataItems"/> class.
    /// </summary>
    public DataItems() {
    }
  }
}
