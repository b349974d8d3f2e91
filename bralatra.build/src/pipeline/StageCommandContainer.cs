/*
 * Holds a tree of stage commands keyed by whitespace-separated paths. AddCommand walks the path,
 * creating a child container for each leading token and registering the action under the last
 * token. Run walks the arguments the same way, and the first token that names a command receives
 * the remaining tokens as its own arguments.
 */
using System;
using System.Collections.Generic;
using bralatra.type;

namespace bralatra.build.pipeline
{
    public class StageCommandContainer
    {
        
        public StageCommandContainer Parent { get; }
        
        public string Name { get; }

        /// <summary>
        /// A container whose parent has a null FullName uses its own name alone, so under a root
        /// named null, "release" has the full name "release" and its child "x" has "release x".
        /// </summary>
        public string FullName => Parent?.FullName == null ? Name : $"{Parent.FullName} {Name}";
        
        Dictionary<string, Action<Stage, string[]>> commands =
            new Dictionary<string, Action<Stage, string[]>>();

        Dictionary<string, StageCommandContainer> children  = new Dictionary<string, StageCommandContainer>();

        public StageCommandContainer(StageCommandContainer parent, string name)
        {
            this.Parent = parent;
            this.Name   = name;
        }


        public void AddCommand(Action<Stage, string[]> commandAction, string commandPath)
        {
            AddCommand(commandAction, commandPath.Split());
        }

        public void AddCommand(Action<Stage, string[]> commandAction, params string[] commandPath)
        {
            if (commandPath.Length == 0)
                throw new ArgumentException(nameof(commandPath));
            
            if (commandPath.Length > 1)
            {
                if (!children.TryGetValue(commandPath[0], out StageCommandContainer container))
                {
                    container = new StageCommandContainer(this,commandPath[0]);
                    children.Add(commandPath[0],container);
                }
                
                container.AddCommand(commandAction,commandPath.Slice(1));
            }
            else
            {
                // Registering the same final name twice in one container throws, since
                // Dictionary.Add rejects duplicate keys.
                commands.Add(commandPath[0],commandAction);    
            }
            
        }

        public void Run(Stage stage, params string[] arguments)
        {
            // A command takes precedence over a child container of the same name, and empty
            // arguments fail on the index before any lookup happens.
            if (commands.TryGetValue(arguments[0], out Action<Stage, string[]> commandAction))
            {
                commandAction(stage, arguments.Slice(1));
            } else if (children.TryGetValue(arguments[0], out StageCommandContainer stageCommandContainer))
            {
                stageCommandContainer.Run(stage, arguments.Slice(1));
            }
            else
            {
                throw new ArgumentException($"command not found: {arguments[0]}");
            }
        }
        
    }
}
