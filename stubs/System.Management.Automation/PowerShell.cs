// Stand-in for the PowerShell SDK (System.Management.Automation), which is not served for net48:
// only the members that NetworkAdapterManagement and the setup dialog call. Invoke runs each
// added command as the program of that name found on PATH, with "-Name value" and "-Switch"
// arguments. Each output line "Key=Value;Key=Value" becomes a PSObject; a non-zero exit adds an
// ErrorRecord carrying the program's stderr and sets HadErrors.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private PowerShell() { }

        public PSCommand Commands { get; } = new PSCommand();
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors { get; private set; }

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddCommand(string cmdlet)
        {
            Commands.Commands.Add(new Command(cmdlet));
            return this;
        }

        /// <summary>
        /// Values go to the program as quoted text from ToString, not as objects as the SDK passes
        /// them.
        /// </summary>
        public PowerShell AddParameter(string parameterName, object value)
        {
            Commands.Commands.Last().Parameters.Add(new KeyValuePair<string, object>(parameterName, value));
            return this;
        }

        public PowerShell AddParameter(string parameterName) { return AddParameter(parameterName, null); }

        // Every command runs as a statement of its own here, so nothing is left to separate.
        public PowerShell AddStatement() { return this; }

        /// <summary>
        /// A command whose program cannot be found throws from Process.Start here, where the SDK
        /// throws CommandNotFoundException.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            HadErrors = false;
            var results = new Collection<PSObject>();
            foreach (var command in Commands.Commands)
            {
                var arguments = command.Parameters.Select(p => "-" + p.Key + (p.Value == null ? "" : " \"" + p.Value.ToString().Replace("\"", "\\\"") + "\""));
                var startInfo = new ProcessStartInfo(command.CommandText, string.Join(" ", arguments))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line)) results.Add(new PSObject(line));
                    }
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        HadErrors = true;
                        Streams.Error.Add(new ErrorRecord(new Exception(error.Result.Trim())));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Releases nothing, while the SDK's Dispose also disposes the runspace the instance runs
        /// in.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class PSCommand
    {
        public List<Command> Commands { get; } = new List<Command>();
    }

    public sealed class Command
    {
        public Command(string command) { CommandText = command; }

        public string CommandText { get; private set; }
        public List<KeyValuePair<string, object>> Parameters { get; } = new List<KeyValuePair<string, object>>();
    }

    public sealed class PSDataStreams
    {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception) { Exception = exception; }

        public Exception Exception { get; private set; }
    }

    public class PSObject
    {
        internal PSObject(string line)
        {
            foreach (var pair in line.Split(';'))
            {
                int split = pair.IndexOf('=');
                if (split > 0) Properties.Add(new PSPropertyInfo(pair.Substring(0, split).Trim(), pair.Substring(split + 1).Trim()));
            }
        }

        public List<PSPropertyInfo> Properties { get; } = new List<PSPropertyInfo>();
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value) { Name = name; Value = value; }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}
