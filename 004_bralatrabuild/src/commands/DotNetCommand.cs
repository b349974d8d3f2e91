using bralatra.build.commands;
using bralatra.build.pipeline;
using bralatra.json;

namespace bralatra.build.commands
{
    public class DotNetCommand : StageCommand
    {


        public DotNetCommand(string arguments) : base("DOTNET")
        {

        }


        public void Analyze(Stage stage)
        {
        }

        public override void Run(Stage stage)
        {
        }
    }

}
