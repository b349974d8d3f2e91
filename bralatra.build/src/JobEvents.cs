/*
 * Callback signature reporting a finished command step, its job and exit code.
 */
namespace bralatra.build
{
    public delegate void CommandExitedDelegate(CommandStep commandStep,CIJob job,int exitCode);
}
