/*
 * Carries one client request for the psychic weapon or hover to the server as a network message.
 * It holds the holder's network id, an action tag and an origin and direction, which only `Throw`
 * uses. `Serialize` and `Deserialize` write and read those four values in the same order. On the
 * server, `OnReceived` finds the holder's body and dispatches the action to `PsychicHold` or
 * `SilverHover`.
 */
using RoR2;
using R2API.Networking.Interfaces;
using SilverTheHedgehog.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace SilverTheHedgehog.Components
{
    /// <summary>
    /// One message for every action of the psychic weapon and the hover. The server
    /// makes the decisions, so every input goes up as a request, tagged with what
    /// it is.
    /// </summary>
    public class PsychicThrowMessage : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Sent as a single byte, so values must stay within byte range and keep their order on
        /// both ends.
        /// </summary>
        public enum Action : byte
        {
            Ready,      // gets the weapon holding power and shows it
            Throw,      // release what the hold has
            ToggleGrabMode,
            HoverStart,
            HoverStop,
            Gather,     // plants the Grab Gather sphere, or picks it up
        }

        private NetworkInstanceId holderNetId;
        private Action action;
        private Vector3 origin;
        private Vector3 direction;

        /// <summary>
        /// Leaves every field at its default for `Deserialize` to fill.
        /// </summary>
        public PsychicThrowMessage()
        {
        }

        public PsychicThrowMessage(NetworkInstanceId holderNetId, Action action, Vector3 origin, Vector3 direction)
        {
            this.holderNetId = holderNetId;
            this.action = action;
            this.origin = origin;
            this.direction = direction;
        }

        public void OnReceived()
        {
            // Anywhere but the server this is a no-op, so only the server acts on requests.
            if (!NetworkServer.active) return;

            GameObject holderObject = Util.FindNetworkObject(holderNetId);
            // The holder may have despawned between sending and receipt; then the request is
            // dropped.
            if (!holderObject) return;
            // May be null if the object has no `CharacterBody`; the `PsychicHold` calls receive it
            // as is, while the hover cases check it first.
            CharacterBody body = holderObject.GetComponent<CharacterBody>();

            switch (action)
            {
                case Action.Ready:
                    PsychicHold.ServerReady(body);
                    break;
                case Action.Throw:
                    PsychicHold.ServerThrow(body, origin, direction);
                    break;
                case Action.Gather:
                    PsychicHold.ServerGather(body);
                    break;
                case Action.ToggleGrabMode:
                    PsychicHold.ServerToggleGrabMode(body);
                    break;
                case Action.HoverStart:
                    if (body) SilverHover.ServerSetHovering(body, true);
                    break;
                case Action.HoverStop:
                    if (body) SilverHover.ServerSetHovering(body, false);
                    break;
            }
        }

        public void Serialize(NetworkWriter writer)
        {
            // Field order here must match the reads in `Deserialize` exactly.
            writer.Write(holderNetId);
            writer.Write((byte)action);
            writer.Write(origin);
            writer.Write(direction);
        }

        public void Deserialize(NetworkReader reader)
        {
            holderNetId = reader.ReadNetworkId();
            // A byte with no matching enum value casts without error and falls through the switch
            // doing nothing.
            action = (Action)reader.ReadByte();
            origin = reader.ReadVector3();
            direction = reader.ReadVector3();
        }
    }
}
