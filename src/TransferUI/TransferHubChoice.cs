/*
 * Which transfer direction the user picked in the hub, if any.
 */
namespace TransferUI
{
    public enum TransferHubChoice
    {
        None = 0,
        SendToAndroid = 1,
        ReceiveFromAndroid = 2
    }
}
