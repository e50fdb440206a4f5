// Stand-in for Windows PowerShell (System.Management.Automation), which Mono cannot run.
// It stands in for the server's C:\CustomScript scripts too, and for WDS and PDQ Deploy behind them:
// their state is kept in plain text files, one entry a line, in the folder that MDT_STUB_DIR names
// (wds.txt: pre-staged MAC addresses; pdq-software.txt: PDQ packages; pdq-computers.txt: PDQ computers).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class PSPropertyInfo
    {
        public object Value { get; set; }
    }

    public class PSObject
    {
        public PSObject(object obj) { BaseObject = obj; }
        public object BaseObject { get; private set; }
        public Dictionary<string, PSPropertyInfo> Properties { get; } = new Dictionary<string, PSPropertyInfo>();
    }

    public class PSCommand
    {
        internal List<Command> Commands = new List<Command>();

        public PSCommand AddScript(string script) { Commands.Add(new Command(script)); return this; }
        public PSCommand AddCommand(string command) { Commands.Add(new Command(command)); return this; }
        public PSCommand AddArgument(object value) { Commands.Last().Arguments.Add(value); return this; }
    }

    public class PowerShell : IDisposable
    {
        public PSCommand Commands { get; } = new PSCommand();

        public static PowerShell Create() { return new PowerShell(); }

        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> output = new Collection<PSObject>();
            foreach (Command command in Commands.Commands)
            {
                // No script is run: each is matched by its file name after the last backslash and
                // imitated against the text files, and several commands are not piped into each
                // other as in PowerShell; each adds its own output.
                string script = command.CommandText.Substring(command.CommandText.LastIndexOf('\\') + 1);
                List<string> wds = Read("wds.txt");
                switch (script)
                {
                    case "GetWDSPrestagedDevice.ps1":
                        foreach (string mac in wds)
                        {
                            PSObject device = new PSObject(mac);
                            device.Properties["DeviceName"] = new PSPropertyInfo { Value = mac };
                            output.Add(device);
                        }
                        break;
                    case "WriteEventLog2000.ps1":
                        wds.Add(command.Arguments[0].ToString());
                        Write("wds.txt", wds.Distinct());
                        break;
                    case "WriteEventLog2001.ps1":
                        wds.Remove(command.Arguments[0].ToString());
                        Write("wds.txt", wds);
                        break;
                    case "Get-PDQSoftware.ps1":
                        output.Add(new PSObject(string.Join(",", Read("pdq-software.txt"))));
                        break;
                    case "Get-PDQComputer.ps1":
                        output.Add(new PSObject(string.Join(",", Read("pdq-computers.txt"))));
                        break;
                    default:
                        // PowerShell reports a script it cannot find with a
                        // CommandNotFoundException; this stub throws InvalidOperationException
                        // instead.
                        throw new InvalidOperationException("The script '" + command.CommandText + "' was not found.");
                }
            }
            return output;
        }

        public void Dispose() { }

        private static string PathOf(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("MDT_STUB_DIR") ?? ".", name);
        }

        private static List<string> Read(string name)
        {
            return File.Exists(PathOf(name)) ? File.ReadAllLines(PathOf(name)).Where(l => l != "").ToList() : new List<string>();
        }

        private static void Write(string name, IEnumerable<string> lines)
        {
            File.WriteAllLines(PathOf(name), lines);
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class Command
    {
        public Command(string command) { CommandText = command; }
        public string CommandText { get; private set; }
        public List<object> Arguments { get; } = new List<object>();
    }
}
