/*
 * Base for ordered build pipelines. Subclasses add steps and report through DetectValidity whether
 * they fit a job, and Run executes the steps in order until one returns a nonzero exit code.
 */
using System.Collections.Generic;

using bralatra.build.commands;
using bralatra.logging;

namespace bralatra.build
{
    public abstract class PipeLine
    {        
        /// <summary>
        /// Detects if a pipeline is valid for the given job
        /// </summary>
        public abstract bool DetectValidity(CIJob job);

        public PipeLine()
        {
        }

        List<Step> steps = new List<Step>();

        public void AddStep(Step step)
        {
            steps.Add(step);
        }

        public virtual void Run(CIJob job)
        {
            job.Logger.Log(LogLevel.NOTICE, "PipeLine [{0}] start", this.GetType().Name);            
            foreach( Step step in steps )
            {
                // A nonzero code ends the loop, but Run still returns normally without passing the
                // code to its caller.
                if( step.Run(job) != 0)
                {
                    break;
                }
            }
            job.Logger.Log(LogLevel.NOTICE, "PipeLine [{0}] ended", this.GetType().Name);
        }

        public abstract class Step
        {
            public string Name { get; }                        
            
            public Step(string stepName)
            {
                this.Name = stepName;
            }

            /// <summary>
            /// E.g. the name build gives step.build.log, the key of the step's log stream and of
            /// its report file.
            /// </summary>
            public string DefaultLogFileName => string.Format("step.{0}.log", this.Name);

            /// <returns>exit code of the step</returns>
            public abstract int Run(CIJob job);
        }
    }
}
