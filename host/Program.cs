// The console entry point of the host (see AppHost.cs): host [server address], then commands on standard input.
var host = new JamesBondFanQuiz.Host.AppHost(Console.Out);
host.Start(args.Length > 0 ? args[0] : null);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    host.Execute(line);
}
host.Execute("wait 0");
