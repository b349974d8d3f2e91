/*
 * Runs the EtherCAT service: it builds the master for one network interface, an HTTP server with
 * REST and WebSocket controllers, and a broadcast timer. `Initialize` must run before `Start`,
 * because every field `Start` touches is created there. All API controllers share the master built
 * here. The timer pushes process data and controller updates to connected WebSocket clients four
 * times a second.
 */
using System;
using System.IO;

using bralatra.application;
using bralatra.json.mapping;
using bralatra.http;
using bralatra.http.router;
using bralatra.type;
using bralatra.logging;
using bralatra.ethercat.service.api.v1;

namespace bralatra.ethercat.service
{
    public class EthercatService
    {


        /// <summary>
        /// Built in `Initialize`; `Start` throws a `NullReferenceException` if `Initialize` has not
        /// run.
        /// </summary>
        HTTPServer httpServer;
        LoggingRouter httpLoggingRouter;
        SimpleRouter httpRouter;
        StaticRouter staticRouter;
        StaticRouter htmlRouter;

        EthercatApiController apiController;
        ControllerApiController controllerApiController;

        System.Timers.Timer timerWebsockets;
        
        public ECMaster ECMaster { get; private set; }

        /// <summary>
        /// Bound as static arguments: `-i` or `--interface` sets the interface, and `--web-root`
        /// sets the folder that holds `www`.
        /// </summary>
        [StaticArgument(Option = 'i', LongOption = "interface")]
        public string EthercatInterfaceName { get; set; }

        [StaticArgument(LongOption = "web-root")]
        public string WebRootPath { get; set; }

        public EthercatService( string interfaceName )
        {
            EthercatInterfaceName = interfaceName;
        }


        public void Initialize()
        {
            // Without an interface name no master can be created, so `Initialize` stops here
            // before building anything.
            if (EthercatInterfaceName == null)
                throw new ArgumentNullException(nameof(EthercatInterfaceName));

            // By default the web root is the application's own directory, so files are served from
            // `<base>/www/static` and `<base>/www/html`.
            if (WebRootPath == null) WebRootPath = AppContext.BaseDirectory;

            ECMaster = new ECMaster(EthercatInterfaceName);
            ECMaster.OnStateChange += MasterStateChanged;

            httpRouter = new SimpleRouter();
            httpLoggingRouter = new LoggingRouter(httpRouter);
            apiController = new EthercatApiController(this);
            httpRouter.AddSimpleRoute("/api/v1/*", apiController);

            staticRouter = new StaticRouter(Path.Combine(WebRootPath, "www", "static"));
            httpRouter.AddSimpleRoute("/*", staticRouter);
            htmlRouter = new StaticRouter(Path.Combine(WebRootPath, "www", "html"));
            htmlRouter.AddIndex("spa.html");
            httpRouter.AddSimpleRoute("/*", htmlRouter);

            // The logging router wraps the route table, so every request passes through it first.
            httpServer = new HTTPServer(httpLoggingRouter);
            // The server listens on port 7676 on two endpoints.
            httpServer.AddEndpoint(new Endpoint(IPv6.ANY, 7676));
            httpServer.AddEndpoint(new Endpoint(IPv6.V4Space, 7676));


            controllerApiController = new ControllerApiController(ECMaster.Controller);
            httpRouter.AddSimpleRoute("/api/v1/*", controllerApiController);


            // The interval is 250 ms, so about four broadcasts a second. `System.Timers.Timer`
            // raises `Elapsed` on pool threads, so ticks can overlap; the broadcast methods guard
            // against that themselves.
            timerWebsockets = new System.Timers.Timer(250);
            timerWebsockets.Elapsed += WebSocketTimerMethod;
        }

        public void Start()
        {
            httpServer.Start();
            ECMaster.Start();
            // The timer starts last, so the first broadcast runs only after the server and the
            // master are started.
            timerWebsockets.Start();
        }

        void WebSocketTimerMethod(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Exceptions are logged here so that a failed broadcast leaves the timer running.
            try
            {
                EthercatWebSocket.SendProcessData(ECMaster);
                ControllerWebSocket.SendUpdates(ECMaster.Controller);
            }
            catch (Exception ex)
            {
                Logging.Log(ex);
            }
        }

        void MasterStateChanged(ECMaster sender, ECSlaveState newState)
        {

        }

    }
}
