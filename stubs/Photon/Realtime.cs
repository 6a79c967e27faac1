// Stand-in for Photon Realtime, offline only: the options of a raised event.
namespace Photon.Realtime
{
    public enum ReceiverGroup
    {
        Others
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}
