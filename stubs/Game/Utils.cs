// Stand-in for the game's helpers (game assembly, namespaces Utils and Utils.Networking): the serializable GUID and
// the networked array wrapper.
using System;
using Obstacles;

namespace Utils
{
    /// <summary>A GUID kept as its text; becomes an obstacle id.</summary>
    [Serializable]
    public struct SerializableGuid
    {
        public string value;
        public static explicit operator SerializableGuid(string value) => new SerializableGuid { value = Guid.Parse(value).ToString() };
        public static implicit operator ObstacleId(SerializableGuid guid) => guid.value;
        public override string ToString() => value ?? "";
    }
}

namespace Utils.Networking
{
    public static class NetworkingUtils
    {
        /// <summary>An array that travels as one network value.</summary>
        public class NetworkSerializableArray<T>
        {
            public T[] values;
            public NetworkSerializableArray(T[] values) { this.values = values ?? Array.Empty<T>(); }
        }
    }
}
