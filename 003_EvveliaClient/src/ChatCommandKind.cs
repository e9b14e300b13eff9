/*
 * Lists chat command kinds; None is zero, the value of any unset ChatCommandKind field.
 */
using Godot;

namespace Evvelia.Client
{
    public enum ChatCommandKind
    {
        None,
        Send,
        SetChannel,
        Invite,
        Leave,
        FriendAdd,
        FriendRemove,
        Help,
        Trade,
        Gm,
        Error,
        Feedback,
    }
}
