/*
 * Hosts the build system: configuration from command-line arguments, a pool that runs enqueued
 * CIJob instances, and an HTTP server on port 1888. The server serves job reports, rendered job
 * pages, webhooks and static files. Initialize must run before Start and before webhook handlers
 * are added, because it fills in default directories and creates the routers and the server. Jobs
 * call back into CreateReport when they finish, writing their log streams and a build.json summary
 * into a folder named after the job ID under ReportsDirectory.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;

using bralatra.logging;
using bralatra.http;
using bralatra.http.router;
using bralatra.type;
using bralatra.threading;
using bralatra.json;
using bralatra.application;
using bralatra.templates.http;
using bralatra.templates.html;

using bralatra.build.repositories;
using bralatra.build.pipeline;
using bralatra.build.commands;
using bralatra.build.secrets;

namespace bralatra.build
{
    public class CIService
    {
        public Pool buildPool;

        Logger webLogger;
        SimpleRouter httpRouter;
        SimpleRouter hookRouter;
        StaticRouter staticsRouter;
        TemplateRouter templateRouter;
        HTTPServer httpServer;

        [StaticArgument( Option = 'b', LongOption = "base-directory")]
        public string BaseDirectory { get; set; }
        [StaticArgument( Option = 'u', LongOption = "base-url")]
        public string BaseURL { get; set; }
        [StaticArgument( Option = 'h', LongOption = "hostname")]
        public string HostName { get; set; }

        /// <summary>
        /// Defaults to the application's base directory. The html/static and html/documents folders
        /// for the web pages are looked up under it.
        /// </summary>
        [StaticArgument( LongOption = "context-directory")]
        public string ContextDirectory { get; set; } = AppContext.BaseDirectory;

        public string ReportsDirectory { get; set; }

        HashSet<PipeLine> pipelines = new HashSet<PipeLine>();

        public IEnumerable<PipeLine> PipeLines => pipelines;

        public CIService()
        {
            buildPool = new Pool(2);
        }

        /// <summary>
        /// Sets ReportsDirectory to baseDirectory/builds right away, so the reports path is known
        /// before Initialize runs.
        /// </summary>
        public CIService(string baseDirectory) : this()
        {
            BaseDirectory = baseDirectory;
            ReportsDirectory = Path.Combine(baseDirectory, "builds");
        }

        /// <summary>
        /// Fallback order: BaseDirectory defaults to ContextDirectory, and ReportsDirectory
        /// defaults to BaseDirectory/builds. The reports path is then made absolute against the
        /// current directory, so a relative base directory "ci" gives the current directory plus
        /// ci/builds.
        /// </summary>
        public void Initialize()
        {
            if (BaseDirectory == null)
                BaseDirectory = ContextDirectory;

            if (ReportsDirectory == null)
                ReportsDirectory = Path.Combine(BaseDirectory, "builds");

            ReportsDirectory = Path.GetFullPath(ReportsDirectory);

            Logging.Log(LogLevel.NOTICE, "Commandline: {0}", Environment.CommandLine);
            Logging.Log(LogLevel.NOTICE, "Working Directory: {0}", Environment.CurrentDirectory);
            Logging.Log(LogLevel.NOTICE, "Base Directory: {0}", BaseDirectory);
            Logging.Log(LogLevel.NOTICE, "Reports Directory: {0}", ReportsDirectory);

            // Both folders are created if missing. The secrets folder is where GetSecretStorage
            // looks for its files.
            Directory.CreateDirectory(ReportsDirectory);
            Directory.CreateDirectory(Path.Combine(BaseDirectory, "secrets"));

            InitializeHttpServer();
        }

        void InitializeHttpServer()
        {
            if (this.HostName == null)
                HostName = this.FindHostName();

            if( BaseURL == null )
                BaseURL = String.Format("http://{0}:{1}", this.HostName, 1888);

            Logging.Log(LogLevel.WARNING, "Hostname: {0}", HostName);
            Logging.Log(LogLevel.WARNING, "BaseURL: {0}", BaseURL);

            httpRouter = new SimpleRouter();
            httpRouter.AddSimpleRoute("/builds/*", new StaticRouter(ReportsDirectory));

            hookRouter = new SimpleRouter();

            staticsRouter = new StaticRouter(Path.Combine(ContextDirectory, "html", "static"));
            templateRouter = new TemplateRouter(new FileSystemTemplateSource(Path.Combine(ContextDirectory,"html","documents"), false));
            templateRouter.DefaultTemplatePath = "index.html";
            // Every rendered template can reach this service as the script object CIService.
            templateRouter.OnPrepareRenderContext += (TemplateRouter templateRouter, TemplateDocument templateDocument, RenderContext renderContext) =>
            {
                renderContext.SetScriptObject("CIService", this);
            };

            httpRouter.AddSimpleRoute("/hooks/*", hookRouter);
            
            httpRouter.AddSimpleRoute("/builds/:buildid/*", templateRouter);
            httpRouter.AddSimpleRoute("/builds/:buildid", templateRouter);

            httpRouter.AddSimpleRoute("/*", staticsRouter);

            webLogger = new Logger(Logger.ConsoleLogger);
            // The file name is relative, so the HTTP log lands in the process's current directory.
            webLogger.Backends.Add(new FileLogger("ln.build.http.log"));

            httpServer = new HTTPServer(new LoggingRouter(httpRouter, webLogger));
            // Adds one endpoint on port 1888 for each address the host name resolves to.
            foreach (IPv6 hostIp in Dns.GetHostAddresses(HostName))
            {
                httpServer.AddEndpoint(new Endpoint(hostIp, 1888));
            }
        }

        /// <summary>
        /// Gives BaseURL followed by /builds/ and the 32-digit job ID, the path the template routes
        /// answer.
        /// </summary>
        public string GetJobURL(CIJob job)
        {
            return String.Format("{0}/builds/{1}", BaseURL, job.JobID);
        }

        /// <summary>
        /// Requires Initialize first, since httpServer is created there.
        /// </summary>
        public void Start()
        {
            buildPool.Start();
            httpServer.Start();
        }

        public void AddPipeline(PipeLine pipeLine)
        {
            pipelines.Add(pipeLine);
        }

        public void AddWebHookHandler(string name, Func<CIService, HttpRequest, HttpResponse> webHookHandler)
        {
            hookRouter.AddSimpleRoute(String.Format("/{0}", name), (context, request) => webHookHandler(this, request));
        }

        public SecretStorage GetSecretStorage(string secretName )
        {
            // Reads a new storage from disk on every call, with no caching. E.g. the name "deploy"
            // reads BaseDirectory/secrets/deploy.json.
            return new SecretStorage(Path.Combine(this.BaseDirectory, "secrets", String.Format("{0}.json", secretName)));
        }
        
        public void Enqueue( CIJob job)
        {
            buildPool.Enqueue(job);
        }

        /// <summary>
        /// Writes build.json as {"steps": [log stream names], "state": BuildState as text}, next to
        /// one file per log stream.
        /// </summary>
        public void CreateReport(CIJob job)
        {
            JSONObject jsonRoot = new JSONObject();
            JSONArray jsonArr = new JSONArray();

            jsonRoot["steps"] = jsonArr;
            jsonRoot["state"] = new JSONString(job.BuildState.ToString());

            string reportDestination = Path.Combine(ReportsDirectory, job.JobID);
            Directory.CreateDirectory(reportDestination);            

            foreach (string logStreamName in job.GetLogStreamNames())
            {
                // FileMode.CreateNew throws IOException if a file with that name already exists in
                // the report folder.
                using (FileStream fs = new FileStream(Path.Combine(reportDestination, logStreamName), FileMode.CreateNew))
                {
                    // Rewinds so the copy starts at the first byte, whatever the stream's current
                    // position.
                    job.GetLogStream(logStreamName).Position = 0;
                    job.GetLogStream(logStreamName).CopyTo(fs);
                    fs.Flush();
                    fs.Close();
                }

                jsonArr.Add(new JSONString(logStreamName));
            }

            using (StreamWriter sw = new StreamWriter(Path.Combine(reportDestination, "build.json")))
            {
                sw.Write(jsonRoot.ToString());
            }
        }

        public string FindHostName()
        {
            // Looks up the name "LocalHost" via DNS and returns the host name of the resulting
            // entry.
            return Dns.GetHostEntry("LocalHost").HostName;
        }
    }
}
