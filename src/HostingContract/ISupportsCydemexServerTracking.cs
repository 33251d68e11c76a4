/*
 * Contract by which an instance is given a handler to report tracking messages to, and is later
 * told to stop.
 */
namespace Cydemex.TalroZa.HostingContract
{
    public interface ISupportsCydemexServerTracking
    {
        void StartTracking(ICydemexServerTrackingHandler handler);
        void StopTracking();
    }

    public interface ICydemexServerTrackingHandler
    {
        void Report(string message);
    }
}
