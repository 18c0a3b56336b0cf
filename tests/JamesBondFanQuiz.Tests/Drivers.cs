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

        public Server()
        {
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Repo.Built("stubs/QuizServer", "QuizServer.dll")}\" --urls http://127.0.0.1:0")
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

        public string Get(string query) => new HttpClient().GetStringAsync(Address + query).Result;

        public void Dispose()
        {
            process.Kill(true);
            process.Dispose();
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

        /// <summary>Plays the quiz that is open: the right answer for the first `right` questions, a wrong one after.</summary>
        public string PlayQuiz(int right)
        {
            var correct = Repo.Questions().Select(q => q[5]).ToHashSet();
            var text = new StringBuilder();
            for (var i = 0; i < 10; i++)
            {
                var screen = Do("wait 2.1", "show");
                text.Append(screen);
                var answers = Enumerable.Range(1, 4).Select(n => screen.Split('\n').First(l => l.Contains("button BtnAnswer" + n + ": "))).ToList();
                var chosen = answers.FindIndex(a => correct.Contains(a[(a.IndexOf(": ") + 2)..].Replace(" (disabled)", "").Trim()) == i < right) + 1;
                text.Append(Do("tap BtnAnswer" + chosen));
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
