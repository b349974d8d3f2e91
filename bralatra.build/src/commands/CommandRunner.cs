/*
 * Runs an external executable as a child process and returns its exit code. Each argument object
 * expands into zero or more strings when the command runs; the expansion is done twice, once
 * unmasked for the process and once masked for the log line. The executable is looked up on the
 * CommandEnvironment's PATH. The child receives exactly that environment's merged variables and
 * its working directory. Every Run overload funnels into the stream-based Run, which captures
 * stdout and stderr. That Run then checks the exit code against an optional predicate and the
 * Throw policy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using bralatra.logging;
namespace bralatra.build.commands
{

    public class CommandRunner
    {
        public string Executable { get;  }

        /// <summary>
        /// Expands to a single string, or to nothing when its value is null.
        /// </summary>
        public class Argument
        {
            string value;
            public bool MaskValue { get;set; }

            protected Argument()
            {
                
            }
            
            public Argument(string argument) : this(argument,false)
            {
            }

            public Argument(string argument, bool maskValue)
            {
                value = argument;
                MaskValue = maskValue;
            }

            public void SetValue(string argValue)
            {
                value = argValue;
            }

            /// <summary>
            /// Callers pass mask true only when building the log line. Example: new Argument("pw",
            /// true) logs "*****" but still passes "pw" to the process.
            /// </summary>
            public virtual string[] GetArguments(CommandEnvironment environment,bool mask)
            {
                if (value == null)
                    return new string[0];
                return new string[] { mask && MaskValue ? "*****" : value };
            }

            /// <summary>
            /// This implicit conversion lets plain strings be passed wherever a params Argument[]
            /// is expected.
            /// </summary>
            public static implicit operator Argument(string s)
            {
                return new Argument(s);
            }
        }

        /// <summary>
        /// Expands to a flag followed by its value. The value is computed from the environment at
        /// run time, and a null or empty value drops the flag as well. Example: Option("-c", e
        /// =&gt; e.Get("CONF")) with CONF unset contributes no arguments.
        /// </summary>
        public class Option : Argument
        {
            public string OptionArgument { get; }
            public Func<CommandEnvironment,string> GetValue { get; }

            public Option(string optionArgument, string optionValue) : this(optionArgument,optionValue,false)
            {
                
            }

            public Option(string optionArgument, string optionValue, bool maskValue)
            {
                OptionArgument = optionArgument;
                GetValue = (CommandEnvironment e) => optionValue;
                MaskValue = maskValue;
            }

            public Option(string optionArgument, Func<CommandEnvironment,string> getOptionValue) : this(optionArgument,getOptionValue,false)
            {
            }

            public Option(string optionArgument, Func<CommandEnvironment, string> getOptionValue,bool maskValue)
            {
                OptionArgument = optionArgument;
                GetValue = getOptionValue;
                MaskValue = maskValue;
            }

            public override string[] GetArguments(CommandEnvironment environment, bool mask)
            {
                string optionValue = GetValue(environment);
                if (optionValue == null || string.Empty.Equals(optionValue))
                    return new string[0];
                else
                    return new string[] { OptionArgument, mask && MaskValue ? "*****" : optionValue };
            }
        }


        /// <summary>
        /// Each new runner copies this value into Throw when it is constructed, so changing it
        /// later does not affect existing runners.
        /// </summary>
        public static CRThrow DefaultThrow { get; set; } = CRThrow.NONZERO;

        public CRThrow Throw { get; set; } = DefaultThrow;

        List<Argument> arguments = new List<Argument>();
        public IEnumerable<Argument> Arguments => arguments;

        public Logger Logger { get; }

        public CommandRunner(string executable, params Argument[] arguments) : this (Logger.Default,executable, arguments)
        {
        }

        public CommandRunner(Logger logger, string executable, params Argument[] arguments) : this(logger,null,executable, arguments)
        { 
        }

        /// <summary>
        /// With testExitCode null, only the Throw policy decides whether Run throws.
        /// </summary>
        public CommandRunner(Logger logger, Func<int,bool> testExitCode, string executable, params Argument[] args)
        {
            Logger = logger;
            Executable = executable;
            arguments.AddRange(args);
            TestExitCode = testExitCode;
        }

        /// <summary>
        /// When set, a false result makes Run throw whatever Throw is set to.
        /// </summary>
        Func<int, bool> TestExitCode;

        public void AddArgument(Argument argument)
        {
            arguments.Add(argument);
        }

        public void AddArguments(params Argument[] args)
        {
            arguments.AddRange(args);
        }

        /// <summary>
        /// PATH entries are tried in order, and the first existing file wins. Path.Combine returns
        /// filename unchanged when it is rooted, so an absolute executable is checked directly. If
        /// nothing matches, the bare name is returned for Process.Start to resolve.
        /// </summary>
        public string FindFileInPath(CommandEnvironment environment,string filename)
        {

            Logger.Log(LogLevel.DEBUG, "Looking up {0} in paths {1}", filename, environment.Get("PATH", ""));

            foreach (string path in environment.Get("PATH","").Split(Path.PathSeparator))
            {
                string testfile = Path.Combine(path, filename);
                if (File.Exists(testfile))
                    return testfile;
                    
            }

            return filename;
        }

        IEnumerable<string> GetArguments(CommandEnvironment environment,bool mask)
        {
            return Arguments.SelectMany((Argument e) => e.GetArguments(environment,mask));
        }

        public int Run()
        {
            return Run(new CommandEnvironment(), null, null);
        }

        public int Run(CommandEnvironment environment)
        {
            return Run(environment, null, null);
        }

        public int Run(CommandEnvironment environment,Stream stdout)
        {
            return Run(environment, stdout, stdout);
        }

        public int Run(Stream stdout,Stream stderr)
        {
            return Run(new CommandEnvironment(), stdout,stderr);
        }


        public int Run(CommandEnvironment environment, Stream stdout, Stream stderr)
        {

            // The unmasked arguments are the ones handed to the process.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(FindFileInPath(environment,Executable), GetArguments(environment,false))
            {
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = environment.WorkingDirectory,
            };

            // The environment is cleared so the child sees only the CommandEnvironment's
            // variables, including inherited ones, and none of the host's other variables.
            processStartInfo.Environment.Clear();
            
            foreach (KeyValuePair<string,string> kv in environment)
            {
               processStartInfo.Environment.Add(kv.Key,kv.Value);
            }

            environment.Logger.Log(LogLevel.INFORMATION, "Executing: {0} {1}",processStartInfo.FileName,string.Join(' ',GetArguments(environment,true)));

            Process process = Process.Start(processStartInfo);
            // Standard input is closed at once, so a child that reads input gets end-of-file
            // instead of waiting.
            process.StandardInput.Close();

            // Stderr is drained asynchronously while stdout is copied synchronously. Reading both
            // pipes at the same time keeps the child from stalling on a full pipe. Stderr reaches
            // the caller only after the process exits, so it follows stdout. A null stdout
            // discards that output.
            MemoryStream stderrBuffer = new MemoryStream();
            Task stderrCopy = process.StandardError.BaseStream.CopyToAsync(stderrBuffer);
            process.StandardOutput.BaseStream.CopyTo(stdout ?? Stream.Null);
            stderrCopy.Wait();
            process.WaitForExit();

            if (stderr != null)
            {
                stderrBuffer.Position = 0;
                stderrBuffer.CopyTo(stderr);
            }


            environment.Logger.Log(LogLevel.INFORMATION, "Result: {0}",process.ExitCode);

            // Example: with Throw NONZERO, exit code 1 throws. With NEVER and no predicate, exit
            // code 1 is returned. NEGATIVE throws only for codes below zero.
            if ((TestExitCode != null && !TestExitCode(process.ExitCode)) || ((Throw == CRThrow.NEGATIVE && process.ExitCode < 0) || (Throw == CRThrow.NONZERO && process.ExitCode != 0)))
            {
                throw new Exception(string.Format("{0} execution gave result {1}", processStartInfo.FileName, process.ExitCode));
            }

            return process.ExitCode;

        }

        public int Run(out string stdout,out string stderr)
        {
            return Run(new CommandEnvironment(), out stdout, out stderr);
        }

        /// <summary>
        /// Both streams are buffered in memory and then decoded with StreamReader's default UTF-8
        /// encoding.
        /// </summary>
        public int Run(CommandEnvironment environment, out string stdout, out string stderr)
        {
            MemoryStream memStdout = new MemoryStream();
            MemoryStream memStderr = new MemoryStream();

            int result = Run(environment, memStdout, memStderr);

            memStdout.Position = 0;
            memStderr.Position = 0;

            using (StreamReader sr = new StreamReader(memStdout))
                stdout = sr.ReadToEnd();

            using (StreamReader sr = new StreamReader(memStderr))
               stderr = sr.ReadToEnd();

            return result;
        }

    }

    public enum CRThrow : int
    {
        NEVER = 0,
        NEGATIVE = 1,
        NONZERO = 2
    };
}
