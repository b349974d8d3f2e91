/*
 * Read-only key-value store for secrets, loaded once from a JSON file when constructed. All
 * lookups after that are served from memory.
 */
using System.Collections.Generic;
using System.IO;

using bralatra.logging;
using bralatra.json;

using static bralatra.build.commands.CommandRunner;

namespace bralatra.build.secrets
{
    public class SecretStorage
    {
        public string FileName { get; }

        Dictionary<string, string> secrets = new Dictionary<string, string>();

        public SecretStorage(string filename)
        {
            this.FileName = filename;
            LoadSecrets();
        }


        void LoadSecrets()
        {
            lock (this)
            {
                Logging.Log(LogLevel.NOTICE, "loading secrets from {0}", FileName);
                // A missing file, or one whose top level is not a JSON object, leaves the store
                // empty.
                if (File.Exists(FileName))
                {
                    if (JSONParser.ParseFile(FileName) is JSONObject jsonsecrets)
                    {
                        foreach (string secretKey in jsonsecrets.Keys)
                        {
                            // Each value is converted to its native form and then to text, so
                            // non-string JSON values are stored as strings.
                            this.secrets.Add(secretKey, jsonsecrets[secretKey].ToNative().ToString());
                        }
                    }
                }
            }
        }

        public string GetSecret(string key)
        {
            string result;
            // Returns null for an unknown key, because TryGetValue leaves the out string at its
            // default.
            TryGetSecret(key, out result);
            return result;
        }

        public bool TryGetSecret(string key, out string secret)
        {
            return this.secrets.TryGetValue(key, out secret);
        }

    }
}
