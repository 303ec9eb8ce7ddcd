// The example host: does the TwinCAT HMI server's part for the server extension. It loads the
// extension, calls Init(), then sends each line of standard input as one request and prints the
// answer. A line is "<Mapping>" or "<Mapping> <value>"; the value makes the command a set command.
using System;
using TcHmiSrv.Core;
using TcHmiSrv.Core.Listeners;
using TcHmiSrv.Core.Tools.Management;

var extension = new ServerExtension.ServerExtension();
Console.WriteLine("Init " + extension.Init());
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0)
    {
        continue;
    }
    int space = line.IndexOf(' ');
    var command = space < 0 ? new Command(line) : new Command(line.Substring(0, space), line.Substring(space + 1));
    RequestListener.Request(new CommandGroup { command });
    Console.WriteLine(command.Mapping + " -> ExtensionResult " + command.ExtensionResult + ", ReadValue " + command.ReadValue + ", ResultString " + command.ResultString);
}
