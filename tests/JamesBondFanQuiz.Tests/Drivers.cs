using System.Diagnostics;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JamesBondFanQuiz.Tests
{
    /// <summary>Where the built server stand-in and host live.</summary>
    static class Repo
    {
#if DEBUG
        const string Configuration = "Debug";
#else
        const string Configuration = "Release";
#endif
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string Built(string project, string dll) => Path.Combine(Root, project, "bin", Configuration, "net10.0", dll);

        public static List<string[]> Questions() => File.ReadAllLines(Path.Combine(Root, "stubs/QuizServer/questions.tsv")).Skip(1).Select(l => l.Split('\t')).ToList();
    }

    /// <summary>The quiz server stand-in as a child process on a free port, with fresh state.</summary>
    sealed class Server : IDisposable
    {
        readonly Process process;
        public readonly string Address;

        public Server(int port = 0)
        {
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Repo.Built("stubs/QuizServer", "QuizServer.dll")}\" --urls http://127.0.0.1:{port}")
            {
                RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Repo.Built("stubs/QuizServer", "QuizServer.dll")),
            });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: "))
            {
            }
            Assert.NotNull(line);
            Address = line[(line.IndexOf("http://") )..].Trim() + "/TUJBFQ/";
            Task.Run(() => process.StandardOutput.ReadToEnd());
        }

        public int Port => new Uri(Address).Port;

        public void Dispose()
        {
            if (process.HasExited)
                return;
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>The host as a child process with a HOME of its own, driven by a user's commands.</summary>
    sealed class App : IDisposable
    {
        readonly Process process;
        readonly StringBuilder all = new StringBuilder();
        public readonly string Home;

        public App(Server server, string home = null)
        {
            Home = home ?? Directory.CreateTempSubdirectory("jbfq-home").FullName;
            var start = new ProcessStartInfo("dotnet", $"\"{Repo.Built("host", "Host.dll")}\" {server.Address}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            start.Environment["HOME"] = Home;
            start.Environment.Remove("XDG_CONFIG_HOME");
            process = Process.Start(start);
            Startup = Do("wait 0");
        }

        /// <summary>What the host printed while starting (alerts, notifications).</summary>
        public readonly string Startup;

        /// <summary>Sends the commands, one a line, and returns all the host printed for them.</summary>
        public string Do(params string[] commands)
        {
            var text = new StringBuilder();
            foreach (var command in commands.Append("wait 0"))
                process.StandardInput.WriteLine(command);
            string line;
            var marks = 0;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                text.AppendLine(line);
                if (line.StartsWith("> "))
                    marks++;
                if (line == "> wait 0" && marks == commands.Length + 1)
                    break;
            }
            all.Append(text);
            return text.ToString();
        }

        /// <summary>Logs in from the home page with a starting account of the server stand-in.</summary>
        public string Login(string email, string password) =>
            Do("tap TbiLogin", "type TxtLoginEmail " + email, "type TxtLoginPassword " + password, "tap BtnSubmitLogin", "show");

        /// <summary>Answers the ad question with Accept, then logs in.</summary>
        public string AcceptAdsAndLogin(string email, string password)
        {
            Do("accept");
            return Login(email, password);
        }

        /// <summary>Plays the quiz that is open: the right answer for the first `right` questions, a wrong one after.</summary>
        public string PlayQuiz(int right, int questions = 10)
        {
            var correct = Repo.Questions().ToDictionary(q => q[3], q => q[5]);
            var text = new StringBuilder();
            for (var i = 0; i < questions; i++)
            {
                // The answers show a second or two after the question.
                var screen = Do("wait 1", "show");
                while (!screen.Contains("BtnAnswer1: ") || screen.Contains("BtnAnswer1:  (disabled)"))
                    screen = Do("wait 0.3", "show");
                text.Append(screen);
                var answers = Enumerable.Range(1, 4).Select(n => screen.Split('\n').First(l => l.Contains("button BtnAnswer" + n + ": "))).ToList();
                var question = screen.Split('\n').First(l => l.Contains("LblQuestion: "));
                var answer = correct[question[(question.IndexOf(": ") + 2)..].Trim()];
                var chosen = answers.FindIndex(a => a.EndsWith(": " + answer) == i < right) + 1;
                text.Append(Do("tap BtnAnswer" + chosen, "show"));
                if (i < right)
                    text.Append(Do("accept"));
                text.Append(Do("tap BtnNext"));
            }
            return text.ToString();
        }

        public void Dispose()
        {
            try
            {
                File.WriteAllText(Path.Combine(Home, "host-output.txt"), all.ToString());
                process.StandardInput.Close();
                if (!process.WaitForExit(10000))
                    process.Kill(true);
            }
            finally
            {
                process.Dispose();
            }
        }
    }
}
