// Stand-in for the R2API modding library (no registry serves it): language tokens, skins, prefab
// copies, added effects and networked messages, over the game stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public class SkinDefParamsInfo
    {
        public string Name, NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info) => new()
        {
            name = info.Name,
            nameToken = info.NameToken,
            icon = info.Icon,
            rootObject = info.RootObject,
            baseSkins = info.BaseSkins ?? new SkinDef[0],
            skinDefParams = new SkinDefParams
            {
                name = info.Name + "Params",
                rendererInfos = info.RendererInfos ?? new CharacterModel.RendererInfo[0],
                meshReplacements = info.MeshReplacements ?? new SkinDefParams.MeshReplacement[0],
                projectileGhostReplacements = info.ProjectileGhostReplacements ?? new SkinDefParams.ProjectileGhostReplacement[0],
                gameObjectActivations = info.GameObjectActivations ?? new SkinDefParams.GameObjectActivation[0],
                minionSkinReplacements = info.MinionSkinReplacements ?? new SkinDefParams.MinionSkinReplacement[0]
            }
        };

        /// <summary>A square icon split corner to corner into four triangles, one colour each.</summary>
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "skinIcon" };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - (size - 1) / 2f, dy = y - (size - 1) / 2f;
                    pixels[y * size + x] = Math.Abs(dy) >= Math.Abs(dx) ? (dy > 0 ? top : bottom) : (dx > 0 ? right : left);
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Appends the skin to the body's ModelSkinController; false where there is none.</summary>
        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            ModelLocator locator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
            ModelSkinController controller = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
            if (!controller || !skin) return false;
            controller.skins = controller.skins.Append(skin).ToArray();
            return true;
        }
    }

    public static class PrefabAPI
    {
        /// <summary>A copy held as a prefab: inactive, it never runs.</summary>
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true)
        {
            // registerNetwork is ignored and the copy is only parented under GameHost.Prefabs;
            // R2API registers the clone for networking when it is true.
            GameObject copy = UnityEngine.Object.Instantiate(original, GameHost.Prefabs);
            copy.name = name;
            return copy;
        }
    }

    public static class ContentAddition
    {
        /// <summary>An effect prefab joins the effect catalog when it is built; it needs an EffectComponent.</summary>
        public static bool AddEffect(GameObject effect)
        {
            if (!effect || !effect.GetComponent<EffectComponent>()) return false;
            EffectCatalog.added.Add(effect);
            return true;
        }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> registered = new();
        public static void RegisterMessageType<T>() where T : INetMessage, new() => registered.Add(typeof(T));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>
        /// Written with NetworkWriter, then read into a new instance at each destination: the server
        /// where one is active, and each client (this host's own is the only one), then received.
        /// </summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!NetworkingAPI.registered.Contains(type)) throw new InvalidOperationException(type.Name + " is not a registered message type");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            void Deliver()
            {
                var received = (INetMessage)Activator.CreateInstance(type);
                received.Deserialize(new NetworkReader(bytes));
                received.OnReceived();
            }
            if (destination.HasFlag(NetworkDestination.Server) && NetworkServer.active) Deliver();
            if (destination.HasFlag(NetworkDestination.Clients)) Deliver();
        }
    }
}
