// A stand-in of the game's API (Vintagestory.API.Datastructures and .Config).
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class ITreeAttribute
    {
        private readonly Dictionary<string, object> values = new();
        public virtual void SetBool(string key, bool value) => values[key] = value;
        public virtual void SetString(string key, string value) => values[key] = value;
        public virtual void SetInt(string key, int value) => values[key] = value;
        public virtual bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out object v) ? (bool)v : defaultValue;
        public virtual string GetString(string key, string defaultValue = null) => values.TryGetValue(key, out object v) ? (string)v : defaultValue;
        public virtual int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) ? (int)v : defaultValue;
        public bool HasAttribute(string key) => values.ContainsKey(key);
    }

    public class TreeAttribute : ITreeAttribute { }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public static float DefaultPickingRange = 4.5f;
    }
}
