/*
 * Plain record holding an item's id, name and description as strings.
 */
namespace Module1.Models {
  public class DataItem {
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }  
  }
}
