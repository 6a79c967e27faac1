// Stand-in for Photon PUN, offline only: the network state and view ids.
namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static int lastViewId;

        public static bool OfflineMode
        {
            get { return true; }
        }

        public static bool InRoom
        {
            get { return false; }
        }

        public static bool IsMasterClient
        {
            get { return true; }
        }

        // A fresh non-zero id that no live view holds.
        public static int AllocateViewID(bool roomObject)
        {
            do
            {
                lastViewId = lastViewId == int.MaxValue ? 1 : lastViewId + 1;
            }
            while (PhotonView.Find(lastViewId) != null);
            return lastViewId;
        }
    }

    public enum RpcTarget
    {
        All
    }
}
