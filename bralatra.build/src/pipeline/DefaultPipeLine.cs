/*
 * Builds a pipeline from a JSON description and runs it. A top-level "env" object fills the
 * pipeline's environment. Each entry of "stages" becomes a Stage whose environment is a child of
 * it. Run executes the stages in their listed order. An exception from any command propagates out
 * and skips the remaining stages.
 */
using System.Collections;
using System.Collections.Generic;

using bralatra.build.commands;
using bralatra.build.repositories;
using bralatra.build.secrets;
using bralatra.json;
using bralatra.logging;

namespace bralatra.build.pipeline
{
    public class DefaultPipeLine
    {
        private List<Stage> stages = new List<Stage>();

        public CommandEnvironment CommandEnvironment { get; }
        public CIService CIService { get; }
        public IEnumerable<Stage> Stages => stages;

        public DefaultPipeLine(CIService ciService)
        {
            this.CIService = ciService;
            // This is a root environment, seeded with the host's PATH, HOME and USERNAME.
            CommandEnvironment = new CommandEnvironment();
            
            
        }

        public DefaultPipeLine(CIService ciService, CommandEnvironment commandEnvironment)
        {
            this.CIService = ciService;
            // The given environment is wrapped as a parent, so pipeline "env" entries are written
            // to the wrapper and never modify the caller's environment.
            CommandEnvironment = new CommandEnvironment(commandEnvironment);
        }

        public void LoadJson(JSONObject jsonPipeLine)
        {
            if (jsonPipeLine.ContainsKey("env"))
                CommandEnvironment.Apply(jsonPipeLine["env"] as JSONObject);

            if (jsonPipeLine.ContainsKey("stages"))
            {
                // Each stage is created and loaded before the next one, so the order of stages
                // follows the JSON array.
                foreach (JSONObject jsonStage in (jsonPipeLine["stages"] as JSONArray).Children)
                {
                    Stage stage = new Stage(this);
                    stage.LoadJson(jsonStage);
                    stages.Add(stage);
                }
            }
        }

        public void Run()
        {
            foreach (Stage stage in stages)
            {
                CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "-------------------------------------------------------------------------------------");
                CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "STAGE: {0}", stage.Name);
                CommandEnvironment.Logger.Log(LogLevel.INFORMATION, "-------------------------------------------------------------------------------------");

                stage.Run();
            }
        }

    }
}
