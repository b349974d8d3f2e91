using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using bralatra.json;

namespace bralatra.tests
{
    /// <summary>The build server as Program.Main starts it (port 1888, fixed), a stand-in Gitea and one repository.</summary>
    public class BuildServerFixture : IDisposable
    {
        /// <summary>
        /// Found by assembly-qualified name, so the server assembly must be loadable from the
        /// test's output; otherwise this is null and the first RunMain throws.
        /// </summary>
        public static readonly Type Program = Type.GetType("bralatra.build.server.Program, bralatra.build.server");
        /// <summary>
        /// A GUID-named folder under the temp path, so parallel or leftover runs don't share files;
        /// Dispose deletes it with everything below.
        /// </summary>
        public string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bralatra-buildserver-" + Guid.NewGuid().ToString("N"))).FullName;
        public string Server => Path.Combine(Root, "server");
        public string Gitea => Path.Combine(Root, "gitea");
        public string GiteaUrl, First, Second;
        /// <summary>
        /// Points at the port the server listens on, so relative request paths like "/builds/x" go
        /// to it.
        /// </summary>
        public HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1888"), Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Kept so Dispose can kill the script's process, which would otherwise outlive the test
        /// run.
        /// </summary>
        Process gitea;

        public BuildServerFixture()
        {
            // Walks up from the test binaries' folder until one holds stubs/gitea.py; if the root
            // is reached first, GetDirectoryName returns null and Path.Combine throws.
            string stub = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(stub, "stubs", "gitea.py")))
                stub = Path.GetDirectoryName(stub);
            // The owner folder; the bare repository below is created inside it, matching the
            // owner/name path that HookBody sends as html_url.
            Directory.CreateDirectory(Path.Combine(Gitea, "alice"));
            // Standard output is redirected only so the port line can be read from it.
            gitea = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(stub, "stubs", "gitea.py"), Gitea }, RedirectStandardOutput = true });
            // ReadLine blocks until the script prints its port, so the URL is complete before
            // anything uses it.
            GiteaUrl = "http://127.0.0.1:" + gitea.StandardOutput.ReadLine();

            // alice/app: the first commit prints "first", the second (tagged v1.0) "second"; both attach out.bin as app.bin on a release
            string work = Path.Combine(Root, "work");
            // The bare repository that receives the push; its branch is main, like the working
            // copy's.
            Git(Root, "init", "-q", "--bare", "-b", "main", Path.Combine(Gitea, "alice", "app.git"));
            Git(Root, "init", "-q", "-b", "main", work);
            // The SH command prints the marker into the log, which lets a test tell which commit
            // was built, and also copies it into out.bin; RELEASE then uploads out.bin under the
            // name app.bin.
            File.WriteAllText(Path.Combine(work, "build.ln"), "{\"stages\":[{\"name\":\"make\",\"commands\":[\"SH cat marker.txt; cat marker.txt > out.bin\",\"RELEASE out.bin=app.bin\"]}]}");
            foreach (string marker in new[] { "first", "second" })
            {
                File.WriteAllText(Path.Combine(work, "marker.txt"), marker);
                Git(work, "add", ".");
                // The identity is passed with -c on each commit, so the machine needs no global
                // git configuration.
                Git(work, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "-m", marker);
            }
            // HEAD~1 is the "first" commit and HEAD the "second"; the tag that follows lands on
            // the second one, which the release test depends on.
            First = Git(work, "rev-parse", "HEAD~1");
            Second = Git(work, "rev-parse", "HEAD");
            Git(work, "tag", "v1.0");
            // The repository path serves as the remote, and both the branch and the tag are pushed
            // in one go.
            Git(work, "push", "-q", Path.Combine(Gitea, "alice", "app.git"), "main", "v1.0");

            // Main returns while the server keeps listening, since the constructor goes on; it
            // must have created the secrets folder, because File.WriteAllText below creates no
            // folders.
            RunMain("-h", "127.0.0.1", "-b", Server);
            // The key is the script's base URL and the value its token; the push test expects this
            // token back as "token tok" on the posted statuses.
            File.WriteAllText(Path.Combine(Server, "secrets", "hook.json"), "{\"" + GiteaUrl + "\":\"tok\"}");
        }

        /// <summary>
        /// Main is static and non-public; the string array is wrapped as the single argument, and
        /// any exception from Main surfaces as a TargetInvocationException.
        /// </summary>
        public static void RunMain(params string[] args) => Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });

        /// <summary>
        /// Runs git in dir with the given arguments, fails the test on a non-zero exit code, and
        /// returns trimmed standard output, such as a commit hash.
        /// </summary>
        public static string Git(string dir, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true };
            foreach (string arg in args) psi.ArgumentList.Add(arg);
            using Process git = Process.Start(psi);
            // Reads all output before waiting for exit, so a full output pipe can't leave git
            // blocked and WaitForExit hanging.
            string output = git.StandardOutput.ReadToEnd().Trim();
            git.WaitForExit();
            Assert.Equal(0, git.ExitCode);
            return output;
        }

        /// <summary>
        /// Kills the script and waits for it to exit before deleting the root, because the script's
        /// working folder is inside it.
        /// </summary>
        public void Dispose()
        {
            gitea.Kill();
            gitea.WaitForExit();
            Http.Dispose();
            Directory.Delete(Root, true);
        }
    }

    public class BuildServerTests : IClassFixture<BuildServerFixture>
    {
        /// <summary>
        /// Shared by every test in the class, so all of them use the same running server,
        /// repository and script files.
        /// </summary>
        readonly BuildServerFixture f;
        public BuildServerTests(BuildServerFixture fixture) => f = fixture;

        /// <summary>A file of a job's report, once build.json (written last) has its content.</summary>
        string Report(string id, string file)
        {
            // build.json is written last, so once it is non-empty the other report files are
            // complete.
            FileInfo json = new FileInfo(Path.Combine(f.Server, "builds", id, "build.json"));
            // Polls up to 300 times at 100 ms, about 30 s; Refresh is needed because FileInfo
            // caches Exists and Length. After a timeout the file is read anyway and the read fails
            // instead.
            for (int n = 0; n < 300 && !(json.Exists && json.Length > 0); n++, json.Refresh())
                Thread.Sleep(100);
            return File.ReadAllText(Path.Combine(f.Server, "builds", id, file));
        }

        /// <summary>Runs `--build DIR --build-secret NAME` and returns the new job's id.</summary>
        string SingleBuild(string buildLn)
        {
            // A fresh folder per call, so each build sees only its own build.ln.
            string dir = Directory.CreateDirectory(Path.Combine(f.Root, Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(dir, "build.ln"), buildLn);
            // The job folders before the run; the job's id is the one new folder name.
            string[] before = Directory.GetDirectories(Path.Combine(f.Server, "builds"));
            // The secret name "single" selects secrets/single.json, which the first test writes
            // before building.
            BuildServerFixture.RunMain("--build", dir, "--build-secret", "single", "-h", "127.0.0.1", "-b", f.Server);
            // Main leaves these static properties set after a --build run; clearing them keeps
            // later Main calls from building again.
            BuildServerFixture.Program.GetProperty("BuildPath").SetValue(null, null);
            BuildServerFixture.Program.GetProperty("BuildSecret").SetValue(null, null);
            // Single throws unless exactly one new folder appeared, so a build that made no job
            // fails here.
            return Path.GetFileName(Directory.GetDirectories(Path.Combine(f.Server, "builds")).Except(before).Single());
        }

        [Fact]
        public void SingleBuildRunsStagesInItsFolderAndReports()
        {
            // Maps the secret name deploykey to s3cret; the stage's "secrets" entry exposes it to
            // commands as $KEY.
            File.WriteAllText(Path.Combine(f.Server, "secrets", "single.json"), "{\"deploykey\":\"s3cret\"}");
            // Job-wide env gives GREETING, stage env gives WHO and the stage secret gives KEY, so
            // the echo must log "hello world s3cret"; stage two proves commands run in the build
            // folder, where build.ln exists.
            string id = SingleBuild("{\"env\":{\"GREETING\":\"hello\"},\"stages\":[{\"name\":\"one\",\"env\":{\"WHO\":\"world\"},\"secrets\":{\"KEY\":\"deploykey\"}," +
                "\"commands\":[\"SH echo $GREETING $WHO $KEY\",\"DOTNET --version\"]},{\"name\":\"two\",\"commands\":[\"SH test -f build.ln && echo in-dir\"]}]}");
            Assert.Equal("SUCCESS", (JSONParser.Parse(Report(id, "build.json")) as JSONObject)["state"].ToNative());
            string log = Report(id, "build.log");
            Assert.Contains("hello world s3cret", log);
            Assert.Contains("in-dir", log);
            // DOTNET --version has to log a three-part version number after the "command output:"
            // label.
            Assert.Matches(@"command output:\s+\d+\.\d+\.\d+", log);

            // the report pages of the running server
            string page = f.Http.GetStringAsync("/builds/" + id).Result;
            Assert.Contains(id, page);
            Assert.Contains($"href=\"/builds/{id}/build.json\"", page);
            Assert.Contains($"href=\"/builds/{id}/build.log\"", page);
            Assert.Contains("\"SUCCESS\"", f.Http.GetStringAsync($"/builds/{id}/build.json").Result);
            // A job id that is URL-encoded markup; the page must not echo a literal <img tag back.
            Assert.DoesNotContain("<img", f.Http.GetStringAsync("/builds/%3Cimg%20src=x%20onerror=alert(1)%3E").Result);

            // bash gets the whole command line, quotes included
            id = SingleBuild("{\"env\":{\"FLAG\":\"on\"},\"stages\":[{\"name\":\"quotes\",\"commands\":[\"SH echo \\\"a  b\\\" c; echo flag=$FLAG\",\"SH test -f missing.txt && echo \\\"has file\\\"; echo after; exit 9\"]}]}");
            Assert.Equal("FAILURE", (JSONParser.Parse(Report(id, "build.json")) as JSONObject)["state"].ToNative());
            log = Report(id, "build.log");
            // "a  b" with two spaces shows that bash, not the server, split the arguments.
            Assert.Matches(@"a  b c\s+flag=on", log);
            Assert.Matches(@"command output:\s+after", log);
            Assert.Contains("command exit code: 9", log);

            // a failing command (SH or DOTNET) ends the job as FAILURE; later stages do not run
            foreach (string failing in new[] { "SH echo before; exit 3", "DOTNET no-such-command" })
            {
                // Each failing command goes into the first stage; the second stage's echo must
                // never reach the log.
                id = SingleBuild("{\"stages\":[{\"name\":\"bad\",\"commands\":[\"" + failing + "\"]},{\"name\":\"after\",\"commands\":[\"SH echo never-run\"]}]}");
                Assert.Equal("FAILURE", (JSONParser.Parse(Report(id, "build.json")) as JSONObject)["state"].ToNative());
                Assert.DoesNotContain("never-run", Report(id, "build.log"));
            }
        }

        /// <summary>
        /// Sends a request to /hooks/gitea. Content and its type are set only when body is
        /// non-null, and the X-Gitea-Event header only when gitEvent is given.
        /// </summary>
        HttpResponseMessage Hook(string method, string contentType, string body, string gitEvent = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), "/hooks/gitea");
            if (body != null)
            {
                request.Content = new StringContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }
            if (gitEvent != null)
                request.Headers.Add("X-Gitea-Event", gitEvent);
            return f.Http.SendAsync(request).Result;
        }

        /// <summary>
        /// The payload fields around rest: "secret":"hook" names the secrets/hook.json written by
        /// the fixture, and html_url points at the script's copy of the repository.
        /// </summary>
        string HookBody(string rest) => "{\"secret\":\"hook\",\"repository\":{\"owner\":{\"username\":\"alice\"},\"name\":\"app\",\"html_url\":\"" + f.GiteaUrl + "/alice/app\"}," + rest + "}";

        /// <summary>The statuses the stand-in received for a ref, waiting (if asked) until the last one is final.</summary>
        JSONObject[] Statuses(string sha, bool wait = true)
        {
            // Re-reads statuses.jsonl on each pass and keeps the lines whose sha matches. It
            // returns at once when wait is false, when the last status is no longer pending, or
            // after 600 passes of 100 ms (about 60 s).
            for (int n = 0; ; n++)
            {
                string file = Path.Combine(f.Gitea, "statuses.jsonl");
                JSONObject[] statuses = (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                    .Select(l => JSONParser.Parse(l) as JSONObject).Where(s => sha.Equals(s["sha"].ToNative())).ToArray();
                if (!wait || n == 600 || (statuses.Length > 0 && !"pending".Equals(statuses.Last()["state"].ToNative())))
                    return statuses;
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void PushWebHookBuildsThePushedCommit()
        {
            Assert.Equal(200, (int)Hook("POST", "application/json", HookBody("\"commits\":[{\"id\":\"" + f.First + "\"},{\"id\":\"0000000000000000000000000000000000000000\"}]"), "push").StatusCode);
            JSONObject[] statuses = Statuses(f.First);
            // One pending status when the job starts, then success when it ends.
            Assert.Equal(new object[] { "pending", "success" }, statuses.Select(s => s["state"].ToNative()));
            // The token from hook.json, sent with the "token" scheme.
            Assert.Equal("token tok", statuses[0]["authorization"].ToNative());
            // The test requires that no status is posted for the second id in the commits list.
            Assert.Empty(Statuses("0000000000000000000000000000000000000000", false));
            string id = statuses[1]["target_url"].ToNative().ToString().Split('/').Last();
            Assert.Equal("http://127.0.0.1:1888/builds/" + id, statuses[1]["target_url"].ToNative());
            Assert.Contains("SUCCESS", Report(id, "build.json"));
            // The log has "first" and not "second", so the listed commit was built, not the branch
            // head.
            Assert.Contains("first", Report(id, "build.log"));
            Assert.DoesNotContain("second", Report(id, "build.log"));
            // A push is not a release, so the RELEASE command only logs this line and uploads
            // nothing.
            Assert.Contains("no release build", Report(id, "build.log"));
        }

        [Fact]
        public void PublishedReleaseWebHookUploadsTheFile()
        {
            // the release as the user's Gitea already holds it
            File.WriteAllText(Path.Combine(f.Gitea, "releases.json"), "[{\"id\":1,\"repo\":\"alice/app\",\"tag_name\":\"v1.0\",\"name\":\"v1.0\",\"body\":\"\",\"draft\":false,\"prerelease\":false}]");
            // A "published" action with release id 1 and tag v1.0, matching the entry written to
            // releases.json just above.
            Assert.Equal(200, (int)Hook("POST", "application/json", HookBody("\"action\":\"published\",\"release\":{\"id\":1,\"tag_name\":\"v1.0\"}"), "release").StatusCode);
            // Release builds post their statuses under the tag name rather than a commit hash.
            Assert.Equal("success", Statuses("v1.0").Last()["state"].ToNative());
            // The tag is on the second commit, so the uploaded app.bin holds "second", stored by
            // the script under assets/<release id>.
            Assert.Equal("second", File.ReadAllText(Path.Combine(f.Gitea, "assets", "1", "app.bin")).Trim());
        }

        [Fact]
        public void WebHookRefusesWrongRequests()
        {
            // GET is refused with 405, before any content is looked at.
            Assert.Equal(405, (int)Hook("GET", null, null).StatusCode);
            // A body that is not application/json gets 415 even when it would parse.
            Assert.Equal(415, (int)Hook("POST", "text/plain", "{}", "push").StatusCode);
            // Valid JSON that is not an object gets 400.
            Assert.Equal(400, (int)Hook("POST", "application/json", "[1,2]", "push").StatusCode);
            // An object with the right secret but no repository gets 500.
            Assert.Equal(500, (int)Hook("POST", "application/json", "{\"secret\":\"hook\"}", "push").StatusCode);
        }
    }
}
