/*
 * Connects the CI service to a Gitea server through its REST API under /api/v1. The class posts
 * commit statuses, reads releases and checks whether a file exists at a ref. WebHookHandler parses
 * an incoming JSON payload and derives the server's base URL from the repository's html_url. It
 * picks secret storage by the payload's secret and builds a repository authenticated with the
 * token stored under that base URL. It then collects the refs to build and, for each ref
 * containing build.ln, enqueues a CIJob. That job carries REPO_* variables and starts in PENDING
 * state.
 */
using System;
using System.Collections.Generic;
using System.Net;

using bralatra.json;
using bralatra.http;

using bralatra.build.pipeline;
using bralatra.build.secrets;
using bralatra.build.commands;
using bralatra.logging;

namespace bralatra.build.repositories.gitea
{
    public class GiteaRepository : GitRepository
    {

        public string BaseURL { get; }
        public string Owner { get; }
        public string Name { get; }
        public SecretStorage SecretStorage { get; set; }

        public JsonApiClient Client { get; }
        /// <summary>
        /// The clone URL is &lt;baseURL&gt;/&lt;owner&gt;/&lt;name&gt;.git.
        /// </summary>
        public GiteaRepository(string baseURL,string owner, string name) : base(string.Format("{0}/{1}/{2}.git", baseURL, owner, name))
        {
            Logging.Log(LogLevel.DEBUG, "new GiteaRepository({0},{1},{2})", baseURL, owner, name);
            BaseURL = baseURL;
            Owner = owner;
            Name = name;

            Client = new JsonApiClient(string.Format("{0}/api/v1",baseURL));
        }

        public GiteaRepository(string baseURL, string owner, string name, string accessToken) : this(baseURL,owner,name)
        {
            // A null token leaves the client unauthenticated. Otherwise every request sends
            // "Authorization: token <value>".
            if (accessToken != null)
                Client.HttpClient.DefaultRequestHeaders.Add("Authorization",string.Format("token {0}",accessToken));

        }

        /// <summary>
        /// The owner, name and ref come from the job's variables rather than this instance's
        /// properties. Only 201 Created counts as success, and any other result is logged, not
        /// thrown.
        /// </summary>
        public override void UpdateBuildState(CIJob job)
        {
            JSONObject body = new JSONObject();
            body.Add("context", string.Format("ln.build - {0}", job.CIService.HostName));
            body.Add("description", "build job pending");
            // Example: BuildState.SUCCESS is sent as "success".
            body.Add("state",  job.BuildState.ToString().ToLower());
            body.Add("target_url", job.CIService.GetJobURL(job));

            if (HttpStatusCode.Created != Client.PostJson(body, out JSONValue updateState,"repos", job.GetVariable("REPO_OWNER"), job.GetVariable("REPO_NAME"), "statuses" , job.GetVariable("REPO_REF")))
            {
                job.Logger.Log(LogLevel.ERROR, "{0}: UpdateBuildState(): could not post state", GetType().Name);
            }

        }

        /// <summary>
        /// A non-OK response returns an empty array rather than null.
        /// </summary>
        public override Release[] GetReleases()
        {
            if (HttpStatusCode.OK == Client.GetJson(out JSONValue jsonValue,"repos",Owner,Name,"releases"))
            {
                List<Release> releases = new List<Release>();

                foreach (JSONObject release in jsonValue.Children)
                {
                    releases.Add(new GiteaRelease(this,release));
                }
                return releases.ToArray();
            }
            return new Release[0];
        }

        public override Release GetRelease(int releaseId)
        {
            // Any non-OK status, including a missing release, returns null.
            if (HttpStatusCode.OK == Client.GetJson(out JSONValue jsonRelease,"repos",Owner,Name,"releases",releaseId.ToString()))
            {
                return new GiteaRelease(this, jsonRelease as JSONObject);
            }
            return null;
        }

        public override Release GetRelease(string tagName)
        {
            // All releases are fetched and the tag name must match exactly. The result is null
            // when none match.
            return Array.Find(GetReleases(), release => tagName.Equals(release.TagName));
        }

        public bool ContainsFile(string filename, string _ref)
        {
            // The query "?ref=<ref>" is attached to the file name as the final path segment. Only
            // a 200 response counts as present.
            return HttpStatusCode.OK == Client.GetJson(out JSONValue jsonFileinfo, "repos", Owner, Name, "contents", string.Format("{0}?ref={1}", filename, _ref));
        }

        public static HttpResponse WebHookHandler(CIService ciService, HttpRequest request)
        {
            HttpResponse response = new HttpResponse(request);

            // The request is checked in this order: method (405), content type (415), then body
            // parsing (400). The content type must equal "application/json" exactly.
            if (!request.Method.Equals("POST"))
            {
                response.StatusCode = 405;
            }
            else if(!request.GetRequestHeader("content-type").Equals("application/json"))
            {
                response.StatusCode = 415;
                response.ContentWriter.WriteLine("Unsupported Media Type, should be application/json");
            }
            else
            {
                JSONObject message = JSONParser.Parse(request.ContentReader.ReadToEnd()) as JSONObject;
                if (message != default)
                {
                    try
                    {
                        string secretKey = message["secret"].ToNative().ToString();

                        string owner = message["repository"]["owner"]["username"].ToNative().ToString();
                        string repo_name = message["repository"]["name"].ToNative().ToString();
                        string html_url = message["repository"]["html_url"].ToNative().ToString();

                        // Example: if html_url is <base>/org/tool for owner org and repo tool, the
                        // path is "/org/tool" and url becomes <base>.
                        string path = string.Format("/{0}/{1}", owner, repo_name);

                        if (!html_url.EndsWith(path))
                        {
                            Logging.Log(LogLevel.WARN,"unable to detect gitea base url from [{0}] for ({1}/{2})",html_url,owner,repo_name);
                            response.StatusCode = 500;
                            return response;
                        }
                        
                        string url = html_url.Remove(html_url.Length - path.Length);
                        // The payload's secret selects which secret storage to use. That storage's
                        // secret stored under the base URL becomes the API token.
                        SecretStorage secretStorage = ciService.GetSecretStorage(secretKey);

                        GiteaRepository repo = new GiteaRepository(url, owner, repo_name, secretStorage.GetSecret(url)) { SecretStorage = secretStorage };

                        string eventType = request.GetRequestHeader("X-GITEA-EVENT");
                        List<string> buildRefs = new List<string>();

                        switch (eventType)
                        {
                            case "release":
                                {
                                    // Only published releases are built, and their tag name is
                                    // used as the ref.
                                    if (!message["action"].ToNative().ToString().Equals("published"))
                                    {
                                        // nothing to do for release events other than published
                                        return response;
                                    }
                                    buildRefs.Add(message["release"]["tag_name"].ToNative().ToString());
                                    break;
                                }
                            
                            case "push":
                                {
                                    // Each pushed commit is built as its own job, with its commit
                                    // id as the ref.
                                    foreach (JSONObject commit in (message["commits"] as JSONArray).Children)
                                    {
                                        buildRefs.Add(commit["id"].ToNative().ToString());
                                    }
                                    break;
                                }
                            default:
                                {
                                    // Other event types are logged and the response is returned
                                    // unchanged.
                                    Logging.Log(LogLevel.WARN, "received webhook with unsupported event type [{0}]",eventType);
                                    return response;
                                }
                        }

                        foreach (string buildRef in buildRefs)
                        {
                            // Refs without build.ln at the repository root are skipped.
                            if (repo.ContainsFile("build.ln", buildRef))
                            {
                                CIJob job = new CIJob(ciService, repo)
                                    .SetVariable("REPO_EVENT", eventType)
                                    .SetVariable("REPO_OWNER", owner)
                                    .SetVariable("REPO_NAME", repo_name)
                                    .SetVariable("REPO_REF", buildRef);

                                // The job gets the same secret storage so its stages can resolve
                                // secrets.
                                job.Environment.SecretStorage = secretStorage;

                                switch (eventType)
                                {
                                    case "release":
                                        job.SetVariable("RELEASE_TAGNAME", message["release"]["tag_name"].ToNative().ToString());
                                        // ReleaseCommand parses RELEASE_ID to find the release to
                                        // attach files to.
                                        job.SetVariable("RELEASE_ID", message["release"]["id"].ToNative().ToString());
                                        break;
                                    case "push":
                                        break;
                                }

                                // The pending status is posted before the job is queued.
                                job.UpdateBuildState(BuildState.PENDING);
                                ciService.Enqueue(job);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while reading the payload or creating jobs is answered
                        // with 500 and the exception text. Jobs already enqueued for earlier refs
                        // remain queued.
                        response.StatusCode = 500;
                        response.StatusMessage = "An exception occured";
                        response.ContentWriter.WriteLine("{0}", ex.ToString());

                        Logging.Log(ex);
                    }
                }
                else
                {
                    response.StatusCode = 400;
                }
            }
            
            return response;
        }

    }
}
