/*
 * Declares the single callback through which a handler receives each IMessage.
 */
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client
{
    public interface INetHandler { void OnMessage(IMessage message); }
}
