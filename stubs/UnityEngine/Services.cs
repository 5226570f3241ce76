// Stand-in for the Unity engine's UI focus, its UNET networking and its Addressables: events and
// input fields, network ids and bytes really written and read back, and assets looked up by key.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// UI selection, network ids and bytes, and an asset catalog. EventSystem.current follows the
    /// last one enabled. Each NetworkIdentity takes the next id on Awake, in a table that
    /// ClientScene reads. Addressables returns the first live asset of the asked type, searching
    /// its maps in the order added.
    /// </summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() => current = this;
        void OnDisable() => current = current == this ? null : current;
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour { }
}

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value { get; }
        public NetworkInstanceId(uint value) => Value = value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>Each live identity takes the next id when it wakes.</summary>
    public class NetworkIdentity : Behaviour
    {
        static uint last;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new();
        public NetworkInstanceId netId { get; private set; }

        void Awake()
        {
            netId = new NetworkInstanceId(++last);
            spawned[netId.Value] = this;
        }

        void OnDestroy() => spawned.Remove(netId.Value);
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId id) => NetworkIdentity.spawned.TryGetValue(id.Value, out var n) && n ? n.gameObject : null;
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public NetworkWriter() => writer = new BinaryWriter(stream);

        public void Write(int value) => writer.Write(value);
        /// <summary>
        /// The id is written as four fixed bytes, which ReadUInt32 reads back. UNET instead writes
        /// it packed into a variable number of bytes.
        /// </summary>
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) => reader = new BinaryReader(new MemoryStream(buffer));

        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }

    /// <summary>The host's content catalog: assets under their keys.</summary>
    public class ResourceLocationMap : IResourceLocator
    {
        internal readonly Dictionary<object, Object> assets = new();
        public IEnumerable<object> Keys => assets.Keys;
        public void Add(object key, Object asset) => assets[key] = asset;
        public bool Remove(object key) => assets.Remove(key);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly List<IResourceLocator> locators = new();
        public static IEnumerable<IResourceLocator> ResourceLocators => locators;
        public static void AddResourceLocator(IResourceLocator locator) => locators.Add(locator);

        /// <summary>Done at once; the result is null for an unknown key.</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object => new()
        {
            Result = locators.OfType<ResourceLocationMap>().Select(l => l.assets.TryGetValue(key, out Object a) ? a as T : null).FirstOrDefault(a => a)
        };
    }

    public class AssetReference
    {
        readonly string key;
        public AssetReference(string key) => this.key = key;
        public object RuntimeKey => key;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(key);
    }
}
