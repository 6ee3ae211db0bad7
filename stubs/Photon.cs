// Stand-in for Photon, the game's networking, which can't be had here: the one flag the plug-in
// reads. The host's part sets it; false means the master client or offline play.
public static class PhotonNetwork
{
    public static bool isNonMasterClientInRoom;
}
