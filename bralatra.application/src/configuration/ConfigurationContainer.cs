/*
 * Represents a node of a configuration tree. Each container holds an ordered list of statements,
 * and its children are grouped first by section name and then by key, so one name can have several
 * keyed instances. Parent links and the children dictionaries are kept in step by Add and Remove,
 * which all attaching and detaching passes through. ToString writes the node and its whole subtree
 * as nested name, key and brace blocks, with each statement's own ToString inside.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace bralatra.application.configuration
{
    public class ConfigurationContainer
    {
        public ConfigurationContainer Parent { get; private set; }
        public object Key { get; set; }
        public string Name { get; set; }
        
        private List<ConfigurationStatement> statements = new List<ConfigurationStatement>();
        /// <summary>
        /// Maps a name to a dictionary from key to child, so one name and key pair identifies a
        /// single child, compared by the key object's equality.
        /// </summary>
        private Dictionary<string, Dictionary<object, ConfigurationContainer>> children = new Dictionary<string, Dictionary<object, ConfigurationContainer>>();

        public ConfigurationContainer()
        {
        }

        /// <summary>
        /// Name and Key are set before parent.Add because attaching files the child under them.
        /// Changing either afterwards leaves the child filed under the old pair.
        /// </summary>
        public ConfigurationContainer(ConfigurationContainer parent,string containerName,object containerKey)
        {
            Name = containerName;
            Key = containerKey;
            
            parent.Add(this);
        }

        private void attach(ConfigurationContainer child)
        {
            // Throws ArgumentException if the parent already has a child with this name and key.
            GetContainerList(child.Name).Add(child.Key, child);
        }

        private void detach(ConfigurationContainer child)
        {
            GetContainerList(child.Name).Remove(child.Key);
        }
        
        public IEnumerable<ConfigurationContainer> Children()
        {
            return children.SelectMany(l => l.Value.Values);
        }
        
        public IEnumerable<ConfigurationContainer> Children(string containerName)
        {
            if (children.TryGetValue(containerName,out Dictionary<object,ConfigurationContainer> list))
            {
                return list.Values;
            }

            // An unknown name yields an empty sequence instead of null, and unlike
            // GetContainerList it creates no group.
            return new ConfigurationContainer[] {};
        }

        private Dictionary<object,ConfigurationContainer> GetContainerList(string containerName)
        {
            // Creates the group on first use, so any lookup through here leaves an empty group
            // behind for a new name.
            if (!children.TryGetValue(containerName, out Dictionary<object, ConfigurationContainer> list)) 
            {
                list = new Dictionary<object, ConfigurationContainer>();
                children.Add(containerName, list);
            }
            return list;
        }

        /// <summary>
        /// The unkeyed container takes the empty key, as the dictionary rejects a null key.
        /// </summary>
        public ConfigurationContainer GetOrCreate(string containerName)
        {
            return GetOrCreate(containerName,"");
        }

        public ConfigurationContainer GetOrCreate(string containerName,object containerKey)
        {
            // Returns an existing child if one matches. Otherwise the new container registers
            // itself through its constructor, so a second call with the same name and key returns
            // the same object.
            if (!GetContainerList(containerName).TryGetValue(containerKey,out ConfigurationContainer configurationContainer))
            {
                configurationContainer = new ConfigurationContainer(this,containerName,containerKey);
            }
            return configurationContainer;
        }

        public void Add(ConfigurationContainer child)
        {
            // A moved child is detached from its old parent first, so a container is filed under
            // at most one parent at a time.
            if (child.Parent != null)
            {
                child.Parent.detach(child);
            }
            attach(child);
            child.Parent = this;
        }

        public void Remove(ConfigurationContainer child)
        {
            // The call is ignored when the child belongs to another parent.
            if (child.Parent == this)
            {
                detach(child);
                child.Parent = null;
            }
        }

        public void AddStatement(string statementName, object[] arguments)
        {
            AddStatement(new ConfigurationStatement(statementName, arguments));
        }

        public void AddStatement(ConfigurationStatement configurationStatement)
        {
            statements.Add(configurationStatement);
        }

        public IEnumerable<ConfigurationStatement> GetStatements()
        {
            return statements;
        }
        
        public IEnumerable<ConfigurationStatement> GetStatements(string name)
        {
            // Matches names case-sensitively and keeps insertion order.
            return statements.Where(st => st.Name.Equals(name));
        }

        private void ToString(StringBuilder stringBuilder)
        {
            // Braces are doubled to emit literal ones. The root, with null Name and Key, prints as
            // two spaces and an opening brace.
            stringBuilder.AppendFormat("{0} {1} {{\n", Name, Key);
            foreach (ConfigurationStatement statement in statements)
            {
                stringBuilder.AppendLine(statement.ToString());
            }

            foreach (Dictionary<object, ConfigurationContainer> dic in children.Values)
            {
                foreach (ConfigurationContainer cc in dic.Values)
                {
                    cc.ToString(stringBuilder);
                }
            }
            
            stringBuilder.AppendFormat("}}\n");
        }
        
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            ToString(stringBuilder);
            return stringBuilder.ToString();
        }
    }
}
