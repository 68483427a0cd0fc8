// Stand-in for the LitJson2 namespace the plug-in imports, which no registry serves: it hands on to
// the LitJson package with just the members the plug-in calls.
using System.Collections.Generic;

namespace LitJson2
{
    public sealed class JsonData
    {
        private readonly LitJson.JsonData m_data;

        internal JsonData(LitJson.JsonData data) { m_data = data; }

        /// <summary>The member names of an object.</summary>
        public ICollection<string> Keys { get { return m_data.Keys; } }

        /// <summary>A member's value; null for a JSON null.</summary>
        public JsonData this[string key]
        {
            get { LitJson.JsonData value = m_data[key]; return value != null ? new JsonData(value) : null; }
        }

        public override string ToString() { return m_data.ToString(); }
    }

    public static class JsonMapper
    {
        public static JsonData ToObject(string json)
        {
            LitJson.JsonData data = LitJson.JsonMapper.ToObject(json);
            return data != null ? new JsonData(data) : null;
        }
    }
}
