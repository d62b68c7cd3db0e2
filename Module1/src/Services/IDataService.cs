/*
 * Contract for a service that returns the Module1 DataItems model.
 */
using Module1.Models;

namespace Module1.Services
{
    public interface IDataService
    {
        DataItems GetModel();
    }
}
