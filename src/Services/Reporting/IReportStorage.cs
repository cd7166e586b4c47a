using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Services.Reporting
{
    /// <summary>
    /// Persists Report objects. Store returns a Report, and stored reports can be listed and
    /// removed.
    /// </summary>
    public interface IReportStorage
    {
        Task<Report> Store(Report report);
        
        Task Remove(Report report);

        Task<IReadOnlyList<Report>> GetStoredItems();
    }
}
