/*
 * A Stage is a named list of commands that share one environment, a child of the pipeline's
 * environment. LoadJson reads the name, environment entries, command lines and secret references.
 * Run executes the commands in their listed order and stops at the first command that throws.
 */
using System.Collections.Generic;

using bralatra.build.commands;
using bralatra.build.secrets;
using bralatra.json;
using bralatra.logging;

namespace bralatra.build.pipeline
{
    public class Stage
    {
        DefaultPipeLine pipeLine;

        private List<StageCommand> commands = new List<StageCommand>();

        public DefaultPipeLine PipeLine => pipeLine;
        public string Name { get; set; }

        public CommandEnvironment CommandEnvironment { get; }

        public IEnumerable<StageCommand> Commands => commands;

        public Stage(DefaultPipeLine pipeLine)
        {
            this.pipeLine = pipeLine;
            CommandEnvironment = new CommandEnvironment(pipeLine.CommandEnvironment);
        }

        public void LoadJson(JSONObject jsonStage)
        {
            Name = jsonStage["name"].ToNative().ToString();

            if (jsonStage.ContainsKey("env"))
                CommandEnvironment.Apply(jsonStage["env"] as JSONObject);

            if (jsonStage.ContainsKey("commands"))
            {
                foreach(JSONValue jsonCommand in (jsonStage["commands"] as JSONArray).Children)
                {
                    // Each entry is a command line such as "SH make all", and StageCommand.Create
                    // turns it into a command object.
                    commands.Add(StageCommand.Create(jsonCommand.ToNative().ToString()));
                }
            }

            // Each key becomes an environment variable whose value is the secret that the storage
            // returns for the given name. With no storage, the lookup yields null and Set removes
            // the variable. Commands read the environment only when they run, so loading secrets
            // after commands is fine.
            if (jsonStage.ContainsKey("secrets"))
            {
                JSONObject jsonSecrets = jsonStage["secrets"] as JSONObject;

                foreach (string key in jsonSecrets.Keys)
                {
                    CommandEnvironment.Set(key, CommandEnvironment.SecretStorage?.GetSecret(jsonSecrets[key]?.ToNative()?.ToString()));
                }
            }
        }

        public void Run()
        {
            foreach (StageCommand command in commands)
                command.Run(this);
        }
    }

}
