/*
 * Parses command-line options into the program and a CI service, then either runs one build job in
 * a given directory and exits, or serves Gitea webhooks.
 */
using System.Net.Mail;
using bralatra.application;
using bralatra.build.repositories;
using bralatra.build.repositories.gitea;
using bralatra.http;
using bralatra.threading;

namespace bralatra.build.server
{
    class Program
    {
        static CIService CIService;

        [StaticArgument(LongOption = "build")]
        public static string BuildPath { get; set; }
        
        [StaticArgument(LongOption = "build-secret")]
        public static string BuildSecret { get; set; }
        
        static void Main(string[] args)
        {
            ArgumentContainer ac = new ArgumentContainer(typeof(Program));

            CIService = new CIService();
            // Registering the service's options before Parse lets one command line fill both the
            // static properties and the service.
            ac.AddOptions(CIService);
            ac.Parse(ref args);
            CIService.Initialize();

            // A secret storage is attached only when a build secret is also given.
            if (BuildPath !=null)
            {
                new CIJob(CIService,null,
                    BuildSecret!=null ? CIService.GetSecretStorage(BuildSecret) : null){
                    WorkingDirectory = BuildPath,
                    Environment = { WorkingDirectory = BuildPath }
                }.RunJob();
                return;
            }
            
            
            CIService.Initialize();
            
            
            // Webhooks named gitea are passed to the Gitea handler.
            CIService.AddWebHookHandler("gitea",GiteaRepository.WebHookHandler);
            CIService.Start();

        }
    }
}
