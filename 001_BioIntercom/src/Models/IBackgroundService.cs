/*
 * Contract for a background service that is controlled only through Start and Stop.
 */
namespace BioIntercom.Models
{
    public interface IBackgroundService
    {
        void Start();
        void Stop();
    }
}
