// Stand-in for Apollo's config client (Com.Ctrip.Framework.Apollo), which is not served here: only
// the members that the library calls. The properties of namespace N come from the flat JSON object
// in apollo/N.json under AppContext.BaseDirectory; a key that is absent gives the default.
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Com.Ctrip.Framework.Apollo
{
    /// <summary>
    /// The properties of one namespace.
    /// </summary>
    public interface IConfig
    {
        string GetProperty(string key, string defaultValue);
    }

    /// <summary>
    /// Hands out the config of a namespace, read from its file on each call.
    /// </summary>
    public class ApolloConfigurationManager
    {
        public Task<IConfig> GetConfig(string namespaceName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "apollo", namespaceName + ".json");
            return Task.FromResult<IConfig>(new FileConfig(JsonDocument.Parse(File.ReadAllText(path)).RootElement));
        }

        private class FileConfig : IConfig
        {
            private readonly JsonElement properties;

            public FileConfig(JsonElement properties)
            {
                this.properties = properties;
            }

            public string GetProperty(string key, string defaultValue)
            {
                return properties.TryGetProperty(key, out JsonElement value) ? value.ToString() : defaultValue;
            }
        }
    }
}
