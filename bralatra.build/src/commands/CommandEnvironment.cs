/*
 * Holds the environment variables that commands run with, arranged as a chain in which a child
 * environment reads through to its parent. The pipeline owns a root environment, and each stage
 * owns a child of it. Lookups, secret storage and the CI job all fall back to the parent when they
 * are not set locally, so a value set on the pipeline reaches every stage. Writes always land on
 * the local level only. Only a root environment copies variables from the host process, and only
 * the default names listed below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using bralatra.build.repositories;
using bralatra.build.secrets;
using bralatra.json;
using bralatra.logging;

namespace bralatra.build.commands
{
    public class CommandEnvironment : IDictionary<string, string>
    {
        /// <summary>
        /// These are the only host variables copied into a root environment. CommandRunner clears
        /// the child process environment, so any other host variable is left out.
        /// </summary>
        static string[] DefaultVariables = new string[] {"PATH","HOME","USERNAME"};

        /// <summary>
        /// This holds the local level only. A key set here hides the parent's value for the same
        /// key.
        /// </summary>
        Dictionary<string, string> variables = new Dictionary<string, string>();

        public CommandEnvironment Parent { get; }
        public Logger Logger { get; set; }
        public string WorkingDirectory { get; set; } = Path.GetFullPath(".");

        SecretStorage secretStorage = default;
        public SecretStorage SecretStorage
        {
            // When none is set locally, this walks up the parent chain, so a storage set on a job
            // or pipeline environment reaches its stages.
            get => secretStorage ?? Parent?.SecretStorage;
            set => secretStorage = value;
        }

        CIJob ciJob = default;
        public CIJob CIJob
        {
            get => ciJob ?? Parent?.CIJob;
            set => ciJob = value;
        }

        /// <summary>
        /// A child starts with no variables of its own and reads through to its parent. The logger
        /// and working directory are copied once, so changing the parent's WorkingDirectory later
        /// does not change this child.
        /// </summary>
        public CommandEnvironment(CommandEnvironment parent)
        {
            Logger = parent.Logger;
            Parent = parent;
            WorkingDirectory = parent.WorkingDirectory;
        }
        public CommandEnvironment(CommandEnvironment parent, Logger logger)
        {
            Logger = logger;
            Parent = parent;
            WorkingDirectory = parent.WorkingDirectory;
        }

        public CommandEnvironment() : this(Logger.Default)
        {
        }

        /// <summary>
        /// Set removes an entry when its value is null, so a default variable that the host does
        /// not define is simply absent.
        /// </summary>
        public CommandEnvironment(Logger logger)
        {
            Logger = logger;

            foreach (string varName in DefaultVariables)
            {
                Set(varName, Environment.GetEnvironmentVariable(varName));
            }
        }

        public CommandEnvironment(IEnumerable<KeyValuePair<string, string>> setup) : this(Logger.Default, setup)
        { }

        /// <summary>
        /// Setup entries are written after the defaults, so a setup entry named PATH replaces the
        /// host PATH. They go straight into the dictionary, so a null value is stored rather than
        /// removed.
        /// </summary>
        public CommandEnvironment(Logger logger, IEnumerable<KeyValuePair<string, string>> setup) : this(logger)
        {
            foreach (KeyValuePair<string,string> kv in setup)
            {
                variables[kv.Key] = kv.Value;
            }
        }

        public string Get(string varName)
        {
            return Get(varName, null);
        }

        /// <summary>
        /// Resolution is local first, then the parent chain, then defValue. Example: a child
        /// without "X" whose parent has "X"="a" returns "a". If no level has "X", it returns
        /// defValue.
        /// </summary>
        public string Get(string varName,string defValue)
        {
            if (!variables.TryGetValue(varName, out string value))
            {
                if (Parent != null)
                    value = Parent.Get(varName, defValue);
                else
                    value = defValue;
            }
            return value;
        }

        /// <summary>
        /// A null value removes only the local entry, which exposes the parent's value again rather
        /// than hiding it. The method returns this so calls can be chained.
        /// </summary>
        public CommandEnvironment Set(string varName, string value)
        {
            if (value != null)
                variables[varName] = value;
            else
                variables.Remove(varName);
            return this;
        }

        public void Extend(string varName, string value)
        {
            Extend(varName, value, ':');
        }

        /// <summary>
        /// Example: PATH "/usr/bin" extended with "/opt/bin" becomes "/usr/bin:/opt/bin". A missing
        /// or empty current value yields just "/opt/bin". The current value may come from a parent,
        /// but the result is stored locally, so the parent stays unchanged.
        /// </summary>
        public void Extend(string varName,string value,char seperator)
        {
            string currentValue = Get(varName, "");
            if (string.Empty.Equals(currentValue))
                currentValue = value;
            else
                currentValue = string.Format("{0}{1}{2}", currentValue, seperator, value);
            Set(varName, currentValue);
        }

        public bool Contains(string varName)
        {
            return variables.ContainsKey(varName);
        }

        /// <summary>
        /// Only this level is checked, not the parents. The result is true only when every name is
        /// present, and an empty argument list also gives true.
        /// </summary>
        public bool Contains(params string[] varNames)
        {
            foreach (string varName in varNames)
            {
                if (!variables.ContainsKey(varName))
                    return false;
            }

            return true;
        }
        
        /// <summary>
        /// With a parent, this yields the union of local and inherited keys, local keys first, each
        /// resolved through Get so local values win. This merged view is what CommandRunner passes
        /// to a child process.
        /// </summary>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            if (Parent != null)
                return Keys.Concat(Parent.Select(kv => kv.Key)).Distinct()
                    .Select(k => new KeyValuePair<string, string>
                    (
                        k, Get(k)
                    )
                    ).GetEnumerator();
            else
                return variables.GetEnumerator();
        }

        /// <summary>
        /// A null object adds nothing. Each JSON value is converted to its native value and then to
        /// a string.
        /// </summary>
        public void Apply(JSONObject jsonEnvironment)
        {
            foreach (string key in jsonEnvironment?.Keys ?? new string[0])
            {
                Set(key, jsonEnvironment[key].ToNative().ToString());
            }
        }

        /// <summary>
        /// The non-generic enumerator covers only local entries, unlike the generic one above.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return variables.GetEnumerator();
        }

        /// <summary>
        /// Keys, Values, Count and the dictionary methods below act on the local level only. Their
        /// results can therefore differ from the indexer, which reads through the parents.
        /// </summary>
        public ICollection<string> Keys => ((IDictionary<string, string>)variables).Keys;

        public ICollection<string> Values => ((IDictionary<string, string>)variables).Values;

        public int Count => ((ICollection<KeyValuePair<string, string>>)variables).Count;

        public bool IsReadOnly => ((ICollection<KeyValuePair<string, string>>)variables).IsReadOnly;

        /// <summary>
        /// Reads resolve through the parents. Assigning null removes the local entry.
        /// </summary>
        public string this[string key] { get => Get(key); set => Set(key, value); }

        /// <summary>
        /// Unlike Set, this throws ArgumentException if the key already exists locally.
        /// </summary>
        public void Add(string key, string value)
        {
            ((IDictionary<string, string>)variables).Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return ((IDictionary<string, string>)variables).ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return ((IDictionary<string, string>)variables).Remove(key);
        }

        public bool TryGetValue(string key, out string value)
        {
            return ((IDictionary<string, string>)variables).TryGetValue(key, out value);
        }

        public void Add(KeyValuePair<string, string> item)
        {
            ((ICollection<KeyValuePair<string, string>>)variables).Add(item);
        }

        public void Clear()
        {
            ((ICollection<KeyValuePair<string, string>>)variables).Clear();
        }

        public bool Contains(KeyValuePair<string, string> item)
        {
            return ((ICollection<KeyValuePair<string, string>>)variables).Contains(item);
        }

        public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, string>>)variables).CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<string, string> item)
        {
            return ((ICollection<KeyValuePair<string, string>>)variables).Remove(item);
        }
    }
}
