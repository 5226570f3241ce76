/*
 * Turns a key press into a voice line that every client plays on the presser's character. The
 * local client gets the next line index from its character's controller and sends it, with the
 * body's network id, to the server. The server relays the pair to clients, and each one looks up
 * the body by id and plays that line. A single static timestamp enforces the cooldown in unscaled
 * time. Register must run before any message is sent or received.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace HatKidAcolyte
{
    // Pressing the voice key picks the owner's next line and has every client play it on that character.
    internal static class VoiceKey
    {
        private const float Cooldown = 1.5f;
        /// <summary>
        /// Starting far in the past lets the first press pass the cooldown check, even when
        /// unscaled time is still near zero.
        /// </summary>
        private static float lastPress = -999f;

        public static void Register()
        {
            NetworkingAPI.RegisterMessageType<VoiceToServer>();
            NetworkingAPI.RegisterMessageType<VoiceToClients>();
        }

        public static void Update()
        {
            if (!HatKidAcolytePlugin.VoiceKey.IsDown() || !HatKidAcolytePlugin.PlayVoice) return;
            // Don't intercept typing.
            if (!Run.instance || PauseManager.isPaused || Typing() || Time.unscaledTime - lastPress < Cooldown) return;
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            HatKidController controller = HatKidController.For(body);
            NetworkIdentity id = body ? body.GetComponent<NetworkIdentity>() : null;
            if (!controller || !id) return;
            int line = controller.NextHatKidLine();
            // A negative index means no line is available, so nothing is sent and the cooldown is
            // not used up.
            if (line < 0) return;
            // The timestamp is stamped only after a line is chosen, so failed presses never delay
            // the next attempt.
            lastPress = Time.unscaledTime;
            new VoiceToServer(id.netId, line).Send(NetworkDestination.Server);
        }

        private static bool Typing()
        {
            GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // Counts as typing when the focused UI object has either a TextMeshPro or a legacy
            // Unity input field.
            return selected
                && (selected.GetComponent<TMPro.TMP_InputField>() || selected.GetComponent<UnityEngine.UI.InputField>());
        }

        private static void Play(NetworkInstanceId netId, int line)
        {
            // If this client has no object for the id, a null body reaches For and the line plays
            // only if a controller comes back.
            GameObject bodyObj = Util.FindNetworkObject(netId);
            HatKidController controller = HatKidController.For(bodyObj ? bodyObj.GetComponent<CharacterBody>() : null);
            if (controller) controller.PlayHatKidLine(line);
        }

        public class VoiceToServer : INetMessage
        {
            private NetworkInstanceId netId;
            private int line;

            /// <summary>
            /// The empty constructor lets the networking API create the message before it calls
            /// Deserialize.
            /// </summary>
            public VoiceToServer() { }
            public VoiceToServer(NetworkInstanceId netId, int line) { this.netId = netId; this.line = line; }

            public void Serialize(NetworkWriter writer) { writer.Write(netId); writer.Write(line); }
            /// <summary>
            /// Fields must be read in the same order Serialize writes them: the id first, then the
            /// line.
            /// </summary>
            public void Deserialize(NetworkReader reader) { netId = reader.ReadNetworkId(); line = reader.ReadInt32(); }

            public void OnReceived()
            {
                // Only the server relays, so a client that receives this message does nothing.
                if (NetworkServer.active) new VoiceToClients(netId, line).Send(NetworkDestination.Clients);
            }
        }

        public class VoiceToClients : INetMessage
        {
            private NetworkInstanceId netId;
            private int line;

            public VoiceToClients() { }
            public VoiceToClients(NetworkInstanceId netId, int line) { this.netId = netId; this.line = line; }

            public void Serialize(NetworkWriter writer) { writer.Write(netId); writer.Write(line); }
            public void Deserialize(NetworkReader reader) { netId = reader.ReadNetworkId(); line = reader.ReadInt32(); }

            public void OnReceived() => Play(netId, line);
        }
    }
}
