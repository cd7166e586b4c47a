using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Services.Reporting
{
    /// <summary>
    /// Sends a Report asynchronously.
    /// </summary>
    public interface IReportSender
    {
        Task Send(Report report);
    }
}
