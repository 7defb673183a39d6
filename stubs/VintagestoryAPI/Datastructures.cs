// A stand-in of the game's API (Vintagestory.API.Datastructures and .Config).
namespace Vintagestory.API.Datastructures
{
    public class ITreeAttribute : Dictionary<string, object>
    {
        public void SetBool(string key, bool value) => this[key] = value;
        public void SetString(string key, string value) => this[key] = value;
        public void SetInt(string key, int value) => this[key] = value;
        public bool GetBool(string key, bool defaultValue = false) => TryGetValue(key, out object v) ? (bool)v : defaultValue;
        public string GetString(string key, string defaultValue = null) => TryGetValue(key, out object v) ? (string)v : defaultValue;
        public int GetInt(string key, int defaultValue = 0) => TryGetValue(key, out object v) ? (int)v : defaultValue;
        public bool HasAttribute(string key) => ContainsKey(key);
    }

    public class TreeAttribute : ITreeAttribute { }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants { public static float DefaultPickingRange = 4.5f; }
}
