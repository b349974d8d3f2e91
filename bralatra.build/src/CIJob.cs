/*
 * Runs one build as a pool job. The job clones its repository into a temporary directory named by
 * a fresh ID, reads a build.ln pipeline from that directory, runs it, and records SUCCESS or
 * FAILURE. It then hands itself to the service, which writes a report before the clone is deleted.
 * Job logging goes to build.log in the per-job report folder and to the console, while steps write
 * into named in-memory streams that the report copies to files. Variables live in a
 * CommandEnvironment that points back at the job, and repository and pipeline code read and set
 * them through it.
 */
using System.IO;
using System.Collections.Generic;

using bralatra.threading;
using bralatra.logging;
using bralatra.type;
using bralatra.json;

using bralatra.build.pipeline;
using bralatra.build.commands;
using bralatra.build.repositories;
using bralatra.build.secrets;

namespace bralatra.build {

    public class CIJob : PoolJob {

        public CIService CIService { get; }

        public Repository Repository { get; set; }
        public SecretStorage SecretStorage { get; set; }

        /// <summary>
        /// Fresh GUID as 32 hex digits without hyphens. It names both the temporary working
        /// directory and the job's folder under the reports directory, and it ends the job URL.
        /// </summary>
        public string JobID { get; } = System.Guid.NewGuid().ToString("N");        
        public string WorkingDirectory { get; set; }
       
        public Logger Logger { get; private set; }

        public CommandEnvironment Environment { get; }

        public DefaultPipeLine PipeLine { get; set; }

        /// <summary>
        /// Named in-memory logs, created on first request. CreateReport writes each one to a file
        /// of the same name.
        /// </summary>
        Dictionary<string, MemoryStream> logStreams = new Dictionary<string, MemoryStream>();
        Dictionary<string, Logger> logStreamLoggers = new Dictionary<string, Logger>();

        public BuildState BuildState { get; private set; }

        /// <summary>
        /// Chains to the two-argument constructor first, so that Environment exists before the
        /// secret storage is handed to it.
        /// </summary>
        public CIJob(CIService ciService, Repository repository, SecretStorage secretStorage) : this(ciService, repository)
        {
            this.SecretStorage = secretStorage;
            Environment.SecretStorage = secretStorage;
        }
        
        public CIJob(CIService ciService, Repository repository)
        {
            this.CIService = ciService;
            Repository = repository;

            // Only the path is chosen here and the directory is not created. Cleanup deletes it if
            // it exists.
            WorkingDirectory = Path.Combine(Path.GetTempPath(), JobID);
            
            // The service's ReportsDirectory must already be set, since Path.Combine throws on
            // null. The folder is made before build.log is placed in it.
            Directory.CreateDirectory(Path.Combine(ciService.ReportsDirectory, JobID ));
            Logger = new Logger(new FileLogger(Path.Combine(ciService.ReportsDirectory, this.JobID, "build.log")));
            Logger.Backends.Add(Logger.ConsoleLogger);

            Environment = new CommandEnvironment(Logger)
            {
                CIJob = this
            };
        }

        /// <summary>
        /// Returns the same MemoryStream for every call with a given name, creating and registering
        /// it on the first call. Any name requested here ends up in the report, even if nothing was
        /// written to it.
        /// </summary>
        public Stream GetLogStream(string name)
        {
            MemoryStream memoryStream;

            if(!logStreams.TryGetValue(name,out memoryStream))
            {
                memoryStream = new MemoryStream();
                logStreams.Add(name, memoryStream);
            }

            return memoryStream;
        }

        /// <summary>
        /// Cached per name. The logger writes into the stream from GetLogStream, so its text lands
        /// in the report under that name, and it also echoes to the console.
        /// </summary>
        public Logger GetLogger(string name)
        {
            Logger logStreamLogger;

            if (!logStreamLoggers.TryGetValue(name, out logStreamLogger))
            {
                logStreamLogger = new Logger(GetLogStream(name));
                logStreamLogger.Backends.Add(Logger.ConsoleLogger);
                logStreamLoggers.Add(name, logStreamLogger);
            }

            return logStreamLogger;
        }

        public string GetLoggedContent(string name)
        {
            // Rewinds to the start so the whole log is read, not just what follows the last write.
            // An unknown name throws KeyNotFoundException.
            logStreams[name].Position = 0;
            using (StreamReader sr = new StreamReader(logStreams[name]))
            {
                return sr.ReadToEnd();
            }
        }

        public IEnumerable<string> GetLogStreamNames()
        {
            return this.logStreams.Keys;
        }

        public string GetVariable(string varName)
        {
            return Environment.Get(varName);
        }

        public string GetVariable(string varName, string defValue)
        {
            return Environment.Get(varName, defValue);
        }

        public bool ContainsVariable(string varName)
        {
            return Environment.Contains(varName);
        }

        /// <summary>
        /// Returns the job so calls can be chained, e.g. job.SetVariable("A", "1").SetVariable("B",
        /// "2").
        /// </summary>
        public CIJob SetVariable(string varName, string varValue)
        {
            Environment.Set(varName, varValue);
            return this;
        }

        public void UpdateBuildState(BuildState buildState)
        {
            // The state is stored before the repository is told, so the repository can read the
            // new state from the job.
            this.BuildState = buildState;
            Repository?.UpdateBuildState(this);
        }

        /// <summary>
        /// Neither a clone failure nor an exception from loading or running the pipeline escapes:
        /// each is logged and turned into FAILURE. Notify and Cleanup then run in every case.
        /// </summary>
        public override void RunJob()
        {
            if (CloneRepository())
            {
                try
                {
                    LoadPipeLine();
                    PipeLine.Run();
                    // SUCCESS is set only when loading and running the pipeline both finish
                    // without throwing.
                    UpdateBuildState(BuildState.SUCCESS);
                }
                catch (System.Exception exception)
                {
                    Logger.Log(exception);
                    UpdateBuildState(BuildState.FAILURE);
                }
            }
            else
            {
                Logger.Log(LogLevel.ERROR, "CIJob failed at CloneRepository()");
                UpdateBuildState(BuildState.FAILURE);
            }

            Notify();
            Cleanup();
        }

        /// <summary>
        /// Returns false when the repository throws, as it does for a failed clone.
        /// </summary>
        public bool CloneRepository()
        {
            try
            {
                // With no repository set, nothing is cloned and the method still returns true.
                Repository?.CloneSources(this);
                return true;
            }
            catch (System.Exception exception)
            {
                Logger.Log(exception);
                return false;
            }
        }
        
        public void LoadPipeLine()
        {
            // Reads build.ln from the root of the working directory. If it does not parse to a
            // JSON object, PipeLine keeps whatever value it had.
            if(JSONParser.ParseFile(Path.Combine(this.WorkingDirectory, "build.ln")) is JSONObject buildJSON)
            {
                DefaultPipeLine defaultPipeLine = new DefaultPipeLine(this.CIService, this.Environment);
                defaultPipeLine.LoadJson(buildJSON);
                this.PipeLine = defaultPipeLine;
            }
        }

        public void Notify()
        {
        }

        /// <summary>
        /// The report is written before the working directory is deleted. Deletion happens only
        /// when a repository was set and its clone left the directory.
        /// </summary>
        public void Cleanup()
        {
            CIService.CreateReport(this);

            if (this.Repository != null && Directory.Exists(WorkingDirectory))
            {
                // The recursive delete removes the whole clone, including anything pipeline steps
                // wrote into it.
                Directory.Delete(WorkingDirectory, true);
            }
        }
    }
}
