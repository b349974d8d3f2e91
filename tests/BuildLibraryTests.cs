/*
 * Tests the build library on the local machine: semantic version parsing and ordering,
 * project-file versions and properties, file pattern search, dispatch of nested stage commands,
 * external command runs and environments, and CI jobs. Each test that touches files works in its
 * own new temporary folder and deletes it at the end. The pipeline test runs a real pack and push
 * against a folder feed. The git test runs a CI job against local bare repositories and checks
 * both the reported state and the saved build record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using bralatra.build;
using bralatra.build.commands;
using bralatra.build.pipeline;
using bralatra.build.repositories;
using bralatra.build.semver;
using bralatra.build.support.dotnet;
using bralatra.json;

namespace bralatra.tests
{
    public class BuildLibraryTests
    {
        /// <summary>
        /// Each call creates a new, uniquely named folder under the system temp path and returns
        /// its full path.
        /// </summary>
        static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bralatra-buildlib-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void SemVersionParsesIncrementsAndCompares()
        {
            // Increment keeps the pre-release label and resets the lower parts: 1.4.7 gives 1.5.0
            // on minor, then 2.0.0 on major, then 2.0.1 on patch.
            SemVersion v = SemVersion.Parse("1.4.7-beta");
            Assert.Equal((1, 4, 7, "beta", true), (v.Major, v.Minor, v.Patch, v.PreRelease, v.IsPreRelease));
            v.Increment(SemVerLevels.MINOR);
            Assert.Equal("1.5.0-beta", v.ToString());
            v.Increment(SemVerLevels.MAJOR);
            v.Increment(SemVerLevels.PATCH);
            Assert.Equal("2.0.1-beta", v.ToString());
            Assert.Equal("3.2.1", new SemVersion(3, 2, 1).ToString());
            // A pre-release sorts before its release, labels compare as text, and equal versions
            // are not less than each other.
            Assert.True((SemVersion)"1.0.0-rc" < (SemVersion)"1.0.0");
            Assert.True((SemVersion)"2.0.0" > (SemVersion)"1.9.9");
            Assert.True((SemVersion)"1.0.0-alpha" < (SemVersion)"1.0.0-beta");
            Assert.False((SemVersion)"1.0.0" < (SemVersion)"1.0.0");
            // Casting a null string gives null rather than throwing; a version with only two parts
            // is rejected.
            Assert.Null((SemVersion)(string)null);
            Assert.Throws<FormatException>(() => SemVersion.Parse("1.2"));
        }

        [Fact]
        public void VersioningAndCSProjHelperReadAndWriteProjectVersions()
        {
            string dir = Temp();
            string a = Path.Combine(dir, "a.csproj"), b = Path.Combine(dir, "b.csproj");
            File.WriteAllText(a, "<Project><PropertyGroup><Version>1.2.3</Version></PropertyGroup></Project>");
            File.WriteAllText(b, "<Project><PropertyGroup><Version>0.1.0</Version><AssemblyName>bee</AssemblyName><IsPackable>false</IsPackable><OutputType>Exe</OutputType></PropertyGroup></Project>");

            // The dotnet provider reads the current version from the first listed source, a, and
            // SetVersion writes to both sources.
            Versioning versioning = new Versioning(JSONParser.Parse("{\"provider\":\"dotnet\",\"sources\":[\"" + a + "\",\"" + b + "\"]}") as JSONObject);
            Assert.Equal("1.2.3", versioning.GetCurrentVersion(null).ToString());
            versioning.SetVersion(null, new SemVersion(1, 3, 0, "rc1"));
            Assert.Equal("1.3.0-rc1", new CSProjHelper(b).GetVersion().ToString());
            // Versioning can also be built from a provider name alone to read a single file; an
            // unknown provider name fails with FileNotFoundException.
            Assert.Equal("1.3.0-rc1", new Versioning("dotnet").GetVersion(null, a).ToString());
            Assert.Throws<FileNotFoundException>(() => new Versioning("maven"));

            CSProjHelper ha = new CSProjHelper(a), hb = new CSProjHelper(b);
            // Without those elements, the name falls back to the file name, packable to true and
            // the output type to Library.
            Assert.Equal(("a", true, "Library"), (ha.GetName(), ha.IsPackable(), ha.GetOutputType()));
            Assert.Equal(("bee", false, "Exe"), (hb.GetName(), hb.IsPackable(), hb.GetOutputType()));
            ha.SetVersion(SemVersion.Parse("4.0.0"));
            Assert.Equal("4.0.0", ha.GetVersion().ToString());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PathHelperResolvesDirectoryAndFilePatterns()
        {
            string dir = Temp();
            // Only x.nupkg and y.nupkg should match: y.dll fails the file part of the pattern and
            // z.nupkg the folder part.
            foreach (string f in new[] { "p1/bin/x.nupkg", "p2/bin/y.nupkg", "p2/bin/y.dll", "p3/obj/z.nupkg" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
                File.WriteAllText(Path.Combine(dir, f), "");
            }
            // Results are made relative and sorted because the test does not rely on the search
            // order.
            Assert.Equal(new[] { "p1/bin/x.nupkg", "p2/bin/y.nupkg" },
                PathHelper.ResolvePattern("*/bin/*.nupkg", dir).Select(p => Path.GetRelativePath(dir, p)).OrderBy(p => p));
            Assert.Empty(PathHelper.ResolvePattern("*/lib/*", dir));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StageCommandContainerDispatchesByPath()
        {
            StageCommandContainer root = new StageCommandContainer(null, null);
            string got = null;
            // A path given as one string with spaces dispatches like the same words given
            // separately, and "release" also holds the "asset upload" branch.
            root.AddCommand((stage, args) => got = "create " + string.Join(",", args), "release create");
            root.AddCommand((stage, args) => got = "build " + string.Join(",", args), "build");
            root.AddCommand((stage, args) => got = "upload " + string.Join(",", args), "release", "asset", "upload");
            // The words after the matched path reach the command as its arguments.
            root.Run(null, "release", "create", "v1", "notes");
            Assert.Equal("create v1,notes", got);
            root.Run(null, "release", "asset", "upload", "f");
            Assert.Equal("upload f", got);
            root.Run(null, "build");
            // No further words gives an empty argument list, so the joined text is empty.
            Assert.Equal("build ", got);
            // An unknown top word, an unknown word under a known group, and adding an existing
            // path again each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => root.Run(null, "deploy"));
            Assert.Throws<ArgumentException>(() => root.Run(null, "release", "x"));
            Assert.Throws<ArgumentException>(() => root.AddCommand((stage, args) => { }, "release", "create"));
        }

        [Fact]
        public void DotNetPipeLinePacksAndPushesToAFolderFeed()
        {
            string dir = Temp(), feed = Directory.CreateDirectory(Path.Combine(dir, "feed")).FullName;
            // A minimal SDK project with no Version element, so the package is named with 1.0.0.
            File.WriteAllText(Path.Combine(dir, "tiny.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            CIJob job = new CIJob(new CIService(Path.Combine(dir, "base")), null) { WorkingDirectory = dir };
            job.Environment.WorkingDirectory = dir;
            // NUGET_SOURCE points the push step at the local folder feed; the other two variables
            // stop MSBuild node reuse and the shared compiler server.
            job.SetVariable("NUGET_SOURCE", feed).SetVariable("MSBUILDDISABLENODEREUSE", "1").SetVariable("UseSharedCompilation", "false");
            DotNetPipeLine pipeLine = new DotNetPipeLine();
            Assert.True(pipeLine.DetectValidity(job));
            pipeLine.Run(job);
            // After the run, DOTNET_PACKAGES holds the built package path and the push step has
            // its own log stream.
            Assert.Equal(Path.Combine(dir, "bin", "Release", "tiny.1.0.0.nupkg"), job.GetVariable("DOTNET_PACKAGES"));
            Assert.True(File.Exists(Path.Combine(feed, "tiny.1.0.0.nupkg")));
            Assert.Contains("step.push.log", job.GetLogStreamNames());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CommandRunnerPassesArgumentsWholeAndEndsTheInput()
        {
            // The path with spaces must arrive as one argument, so printf prints it inside a
            // single pair of brackets.
            new CommandRunner("printf", "[%s]", "a path/with spaces").Run(out string stdout, out string stderr);
            Assert.Equal("[a path/with spaces]", stdout);
            // cat reads standard input until it ends, so finishing within 30 seconds shows that
            // the runner closes its input.
            Task<int> cat = Task.Run(() => new CommandRunner("cat").Run(out string output, out string errors));
            Assert.True(cat.Wait(TimeSpan.FromSeconds(30)));

            string dir = Temp(), script = Path.Combine(dir, "args.sh");
            // The script prints each argument in angle brackets, so any splitting of "two words"
            // would show as extra pairs.
            File.WriteAllText(script, "printf '<%s>' \"$@\"");
            new ShellCommand(script, "one", "two words").CommandRunner.Run(out stdout, out stderr);
            Assert.Equal("<one><two words>", stdout);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CommandEnvironmentTakesParentAndSetupVariables()
        {
            CommandEnvironment parent = new CommandEnvironment();
            // Extend appends to PATH after a ':' separator, and a child environment built from the
            // parent sees the extended value.
            parent.Extend("PATH", "/opt/tools/bin");
            Assert.EndsWith(":/opt/tools/bin", new CommandEnvironment(parent).Get("PATH"));
            Assert.EndsWith(":/opt/tools/bin", new CommandEnvironment(parent, parent.Logger).Get("PATH"));
            // An environment built from explicit pairs takes PATH exactly as given.
            Assert.Equal("/opt/bin", new CommandEnvironment(new[] { new KeyValuePair<string, string>("PATH", "/opt/bin") }).Get("PATH"));
        }

        /// <summary>
        /// Records every build state the job reports; release lookups find nothing.
        /// </summary>
        class StateRepository : GitRepository
        {
            public List<BuildState> States = new List<BuildState>();
            public StateRepository(string cloneUrl) : base(cloneUrl) { }
            public override void UpdateBuildState(CIJob job) => States.Add(job.BuildState);
            public override Release[] GetReleases() => new Release[0];
            public override Release GetRelease(string tagName) => null;
            public override Release GetRelease(int id) => null;
        }

        [Fact]
        public void CIJobWhoseCloneFailsReportsFailureAndCleansUp()
        {
            string dir = Temp();
            BuildServerFixture.Git(dir, "init", "-q", "--bare", "empty.git");
            // a repository that is missing, and one that clones but lacks the ref
            foreach (string url in new[] { Path.Combine(dir, "missing.git"), Path.Combine(dir, "empty.git") })
            {
                StateRepository repository = new StateRepository(url);
                // Neither repository yields the v1.0 ref, so the job cannot get its sources.
                CIJob job = new CIJob(new CIService(Path.Combine(dir, "base")), repository).SetVariable("REPO_REF", "v1.0");
                job.RunJob();
                // Exactly one FAILURE is reported, the state is saved as builds/<job
                // id>/build.json under the service base folder, and the working folder is removed.
                Assert.Equal(new[] { BuildState.FAILURE }, repository.States);
                Assert.Equal("FAILURE", (JSONParser.ParseFile(Path.Combine(dir, "base", "builds", job.JobID, "build.json")) as JSONObject)["state"].ToNative());
                Assert.False(Directory.Exists(job.WorkingDirectory));
            }
            Directory.Delete(dir, true);
        }
    }
}
