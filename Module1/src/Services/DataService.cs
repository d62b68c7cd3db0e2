/*
 * Serves a fixed sample list of four data items, building it on the first request and returning
 * that same collection on every later call.
 */
using Module1.Models;


namespace Module1.Services {
  public class DataService : IDataService {
    private DataItems model;


    public DataItems GetModel() {
      // Callers share one collection, so their edits persist.
      if (model == null) {
        model = new DataItems();
        model.Add(new DataItem { Id = "1", Name = "Item 1", Description = "Description 1" });
        model.Add(new DataItem { Id = "2", Name = "Item 2", Description = "Description 2" });
        model.Add(new DataItem { Id = "3", Name = "Item 3", Description = "Description 3" });
        model.Add(new DataItem { Id = "4", Name = "Item 4", Description = "Description 4" });
      }
      return model;
    }
  }
}
