// Stand-in for the Photon PUN network library (Photon.Pun): who is master client and who owns a view
// are values the host sets. No network exists.
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool IsMasterClient { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; }
    }
}
