// Stand-in for the quiz's web service (the game's server, which can't be had here): an ASP.NET Core
// minimal API that answers every endpoint the app calls, in the plain-text formats the app parses, with
// its state in memory and small data files beside it (questions, categories, starting accounts,
// purchases, adverts). It answers on the last path segment, so /TUJBFQ/login-v2.php and /login-v2.php
// are the same. Start it with: dotnet run --project stubs/QuizServer -- --urls http://127.0.0.1:5080
var app = WebApplication.Create(args);
var server = new QuizServer(AppContext.BaseDirectory);
app.MapGet("/{**path}", (string path, HttpRequest request) =>
{
    lock (server)
    {
        return Results.Text(server.Handle(path.Split('/').Last(), request.Query));
    }
});
app.Run();

class Account
{
    public string Email, Password, Name, Newsletter;
    public long XP, Streak, Coins, Diamonds, Bullion;
    public int Freezes;
    public DateTime LastPlayed, StreakExpiry, LeagueDay;
    public HashSet<int> Completed = new();
}

class Purchase
{
    public int Id;
    public Account Owner;
    public string Date, Product, State, Token;
}

class CoinToken
{
    public Account Owner;
    public long Amount;
    public bool Used;
}

class Duel
{
    public string Key, Records;
    public int Difficulty;
    public Account Creator, Taker;
    public int? CreatorCorrect, TakerCorrect;
    public long CreatorStake, TakerStake;
    public bool Reported;
}

class Question
{
    public int Id, Difficulty, Category;
    public string Text, Explanation;
    public string[] Answers;
}

class QuizServer
{
    const string NoSession = "Your session has expired - please log in again";
    readonly List<Account> accounts = new();
    readonly List<Question> questions = new();
    readonly List<(int Id, string Name)> categories = new();
    readonly List<string[]> adverts = new();
    readonly List<Purchase> purchases = new();
    readonly Dictionary<string, Account> sessions = new();
    readonly Dictionary<string, CoinToken> coinTokens = new();
    readonly Dictionary<string, (Account Owner, bool Claimed)> rewardKeys = new();
    readonly List<Duel> duels = new();

    static List<string[]> Read(string folder, string file) =>
        File.ReadAllLines(Path.Combine(folder, file)).Skip(1).Where(l => l.Trim() != "").Select(l => l.Split('\t')).ToList();

    public QuizServer(string folder)
    {
        foreach (var f in Read(folder, "accounts.tsv"))
        {
            var lastPlayed = DateTime.Today.AddDays(-int.Parse(f[6]));
            accounts.Add(new Account
            {
                Email = f[0], Password = f[1], Name = f[2], Newsletter = f[3], XP = long.Parse(f[4]), Streak = long.Parse(f[5]),
                LastPlayed = lastPlayed, StreakExpiry = lastPlayed.AddDays(2), Freezes = int.Parse(f[7]), Coins = long.Parse(f[8]),
                Diamonds = long.Parse(f[9]), Bullion = long.Parse(f[10]),
            });
        }
        foreach (var f in Read(folder, "questions.tsv"))
            questions.Add(new Question { Id = int.Parse(f[0]), Difficulty = int.Parse(f[1]), Category = int.Parse(f[2]), Text = f[3], Explanation = f[4], Answers = f[5..9] });
        foreach (var f in Read(folder, "categories.tsv"))
            categories.Add((int.Parse(f[0]), f[1]));
        adverts = Read(folder, "adverts.tsv");
        foreach (var f in Read(folder, "purchases.tsv"))
            purchases.Add(new Purchase { Id = purchases.Count + 1, Owner = FindAccount(f[0]), Date = f[1], Product = f[2], State = f[3], Token = f[4] });
    }

    Account FindAccount(string email) => accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    static string NewToken() => Guid.NewGuid().ToString("N");

    /// <summary>"h:m:s" from now to the given time, negative when it has passed.</summary>
    static string Countdown(DateTime target)
    {
        var span = target - DateTime.Now;
        return (int)span.TotalHours + ":" + span.Minutes + ":" + span.Seconds;
    }

    static bool StreakAlive(Account a) => a.Streak > 0 && DateTime.Now < a.StreakExpiry;

    static bool InFreezeWindow(Account a) => a.Streak > 0 && DateTime.Now >= a.StreakExpiry && DateTime.Now < a.StreakExpiry.AddHours(24);

    static long ShownStreak(Account a) => StreakAlive(a) || InFreezeWindow(a) ? a.Streak : 0;

    static string StreakCountdown(Account a) => ShownStreak(a) > 0 ? Countdown(a.StreakExpiry) : "0:99:0";

    static string LeagueCountdown(Account a) => a.LeagueDay == DateTime.Today ? Countdown(DateTime.Today.AddDays(1)) : "";

    string NewSession(Account a)
    {
        var session = NewToken();
        sessions[session] = a;
        return session;
    }

    string QuestionRecords(IEnumerable<Question> chosen) => string.Join("<RecordEnd>", chosen.Select(q =>
        q.Id + "<FieldEnd>" + q.Text + "<FieldEnd>" + q.Explanation + "<FieldEnd>" + string.Join("<AnswerRecordEnd>",
            q.Answers.Select((text, i) => (q.Id * 10 + i + 1) + "<AnswerFieldEnd>" + text + "<AnswerFieldEnd>" + (i == 0 ? "1" : "0")).OrderBy(_ => Random.Shared.Next()))));

    List<Question> Choose(Func<Question, bool> filter) =>
        questions.Where(filter).OrderBy(_ => Random.Shared.Next()).Take(10).ToList();

    public string Handle(string name, IQueryCollection q)
    {
        string Arg(string key) => q[key].ToString();
        var a = sessions.GetValueOrDefault(Arg("session") != "" ? Arg("session") : Arg("user"));
        switch (Path.GetFileNameWithoutExtension(name))
        {
            case "login-v2":
            case "login":
            {
                var found = FindAccount(Arg("username"));
                if (found == null || found.Password != Arg("password"))
                    return "0,Incorrect e-mail address or password";
                var reply = "1," + found.Name + "," + found.Email + "," + NewSession(found) + "," + found.Newsletter + "," + found.XP + "," + ShownStreak(found) + "," + StreakCountdown(found);
                return name.StartsWith("login-v2")
                    ? reply + "," + found.Freezes + "," + found.Coins + "," + found.Diamonds + "," + LeagueCountdown(found) + "," + found.Bullion
                    : reply;
            }
            case "request-password-reset":
                return FindAccount(Arg("email")) != null ? "1" : "0,No account was found with that e-mail address";
            case "create_user":
            {
                if (FindAccount(Arg("email")) != null)
                    return "0,An account with that e-mail address already exists";
                var created = new Account { Email = Arg("email"), Password = Arg("password"), Name = Arg("displayname"), Newsletter = Arg("newsletter") == "1" ? "1" : "0" };
                accounts.Add(created);
                return "1,Account created," + created.Name + "," + created.Email + "," + NewSession(created) + "," + created.Newsletter;
            }
            case "update-account-details":
            {
                if (a == null)
                    return "0<fieldend>" + NoSession;
                if (a.Password != Arg("opassword"))
                    return "0<fieldend>Your current password is incorrect";
                var other = FindAccount(Arg("email"));
                if (other != null && other != a)
                    return "0<fieldend>An account with that e-mail address already exists";
                a.Email = Arg("email");
                a.Name = Arg("displayname");
                a.Newsletter = Arg("newsletter") == "1" ? "1" : "0";
                if (Arg("npassword") != "")
                    a.Password = Arg("npassword");
                return "1";
            }
            case "get-purchases":
            {
                if (a == null)
                    return "0," + NoSession;
                var mine = purchases.Where(p => p.Owner == a).ToList();
                return mine.Count == 0 ? "0" : string.Join("<record>\r\n", mine.Select(p => p.Id + "<field>" + p.Date + "<field>" + p.Product + "<field>" + p.State + "<field>" + p.Token));
            }
            case "choose-questionsv2":
            {
                var chosen = Arg("category") != ""
                    ? Choose(x => x.Category.ToString() == Arg("category"))
                    : Choose(x => x.Difficulty.ToString() == Arg("difficulty"));
                return chosen.Count < 10 ? "0" : QuestionRecords(chosen);
            }
            case "find-challenger":
            {
                if (a == null)
                    return "0," + NoSession;
                var difficulty = int.Parse(Arg("difficulty"));
                var duel = duels.FirstOrDefault(d => d.Difficulty == difficulty && d.Taker == null && d.Creator != a);
                if (duel != null)
                {
                    duel.Taker = a;
                    return "1<ChallengeFieldEnd>" + duel.Records + "<ChallengeFieldEnd>" + duel.Key + "<ChallengeFieldEnd>" + duel.Creator.Name;
                }
                var chosen = Choose(x => x.Difficulty == difficulty);
                if (chosen.Count < 10)
                    return "0";
                duel = new Duel { Key = NewToken(), Records = QuestionRecords(chosen), Difficulty = difficulty, Creator = a };
                duels.Add(duel);
                return "1<ChallengeFieldEnd>" + duel.Records + "<ChallengeFieldEnd>" + duel.Key + "<ChallengeFieldEnd>";
            }
            case "charge-coin":
            {
                if (a == null)
                    return "0," + NoSession;
                var category = int.Parse(Arg("category"));
                var cost = category == 0 && a.LeagueDay != DateTime.Today ? 0 : long.Parse(Arg("amount"));
                if (a.Coins < cost)
                    return "0,You do not have enough gold sovereigns";
                if (category == 0)
                    a.LeagueDay = DateTime.Today;
                a.Coins -= cost;
                var token = NewToken();
                coinTokens[token] = new CoinToken { Owner = a, Amount = cost };
                return "1," + a.Coins + "," + token;
            }
            case "submit-scorev3":
                return a == null ? "0," + NoSession : SubmitScore(a, q);
            case "get-reward-key":
            {
                if (a == null)
                    return "0," + NoSession;
                var key = NewToken();
                rewardKeys[key] = (a, false);
                return "1," + key;
            }
            case "check-reward-granted":
            {
                if (a == null)
                    return "0," + NoSession;
                if (!rewardKeys.TryGetValue(Arg("reward"), out var reward) || reward.Owner != a || reward.Claimed)
                    return "0,That reward could not be found";
                rewardKeys[Arg("reward")] = (a, true);
                a.Coins += 1;
                return "1," + a.Coins;
            }
            case "exchange-coins":
                if (a == null)
                    return "0," + NoSession;
                if (a.Coins < 25)
                    return "0,You need 25 gold sovereigns to exchange for a streak freeze";
                a.Coins -= 25;
                a.Freezes += 1;
                return "1," + a.Coins;
            case "use-streak-freeze":
                if (a == null)
                    return "0," + NoSession;
                if (!InFreezeWindow(a) || a.Freezes < 1)
                    return "0,A streak freeze can only be used within 24 hours of your streak ending and with a streak freeze left";
                a.Freezes -= 1;
                a.StreakExpiry = DateTime.Now.AddHours(24);
                return "1," + a.Freezes + ",24:0:0," + a.Streak;
            case "verify-item-purchased":
            {
                if (a == null)
                    return "0," + NoSession;
                var product = Arg("product");
                if (!product.StartsWith("streak_freeze_") || !int.TryParse(product["streak_freeze_".Length..], out var freezes))
                    return "0,Unknown product";
                var purchase = purchases.FirstOrDefault(p => p.Token == Arg("token"));
                if (purchase == null)
                {
                    purchase = new Purchase { Id = purchases.Count + 1, Owner = a, Date = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), Product = product, State = "Pending", Token = Arg("token") };
                    purchases.Add(purchase);
                    if (purchase.Token.StartsWith("pending-"))
                        return "2";
                }
                if (purchase.State == "Pending")
                {
                    purchase.State = "Purchased";
                    a.Freezes += freezes;
                }
                return "1," + a.Freezes;
            }
            case "check-head-to-head-games":
            {
                if (a == null)
                    return "0," + NoSession;
                var duel = duels.FirstOrDefault(d => d.Creator == a && !d.Reported && d.CreatorCorrect != null && d.TakerCorrect != null);
                if (duel == null)
                    return "1,0";
                duel.Reported = true;
                var winner = duel.CreatorCorrect > duel.TakerCorrect ? "1" : duel.CreatorCorrect < duel.TakerCorrect ? "2" : "0";
                return "1,2<field>" + winner + "<field>" + duel.Taker.Name + "<field>" + duel.TakerCorrect + "<field>" + duel.CreatorCorrect;
            }
            case "browse-categories":
                if (a == null)
                    return "0<RecordEnd>" + NoSession;
                return string.Join("<RecordEnd>", categories.Select(c => c.Name + "<FieldEnd>" + c.Id + "<FieldEnd>" + (a.Completed.Contains(c.Id) ? "1" : "0")));
            case "verify-prize":
                if (a == null)
                    return "0," + NoSession;
                if (Arg("prize") != "1")
                    return "0,Unknown prize";
                if (a.Diamonds < 5)
                    return "0,You need 5 diamonds to claim this prize";
                a.Diamonds -= 5;
                return "1," + a.Diamonds;
            case "exchange-bullion":
                if (a == null)
                    return "0," + NoSession;
                if (a.Bullion < 100)
                    return "0,You need 100 gold bullion to exchange for a diamond";
                a.Bullion -= 100;
                a.Diamonds += 1;
                return "1," + a.Bullion + "," + a.Diamonds;
            case "get-ads":
            {
                var offset = int.TryParse(Arg("key"), out var key) ? key : 0;
                if (offset < 0 || offset >= adverts.Count)
                    return "0";
                return string.Join("<fieldend>", adverts[offset]) + "<fieldend>" + (offset == adverts.Count - 1 ? "1" : "0");
            }
            default:
                return "0,Unknown request";
        }
    }

    string SubmitScore(Account a, IQueryCollection q)
    {
        string Arg(string key) => q[key].ToString();
        var difficulty = int.Parse(Arg("difficulty"));
        var league = Arg("league") == "1";
        var category = int.TryParse(Arg("category"), out var c) ? c : 0;
        var challenge = Arg("challenge");
        CoinToken token = null;
        if (league || challenge != "" || (category > 0 && !a.Completed.Contains(category)))
        {
            if (!coinTokens.TryGetValue(Arg("cointoken"), out token) || token.Owner != a || token.Used)
                return "0,Invalid score submission";
            token.Used = true;
        }

        var correct = 0;
        foreach (var pair in Arg("answers").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var ids = pair.Split(',');
            var question = questions.FirstOrDefault(x => x.Id.ToString() == ids[0]);
            if (question != null && ids.Length > 1 && ids[1] == (question.Id * 10 + 1).ToString())
                correct++;
        }

        var alive = StreakAlive(a);
        var bonus = !alive || a.Streak < 10 ? 0 : a.Streak < 30 ? 1 : 2;
        var oldXP = a.XP;
        a.XP += correct * (difficulty + bonus);
        a.Diamonds += a.XP / 1000 - oldXP / 1000;
        if (a.LastPlayed != DateTime.Today || !alive)
            a.Streak = alive ? a.Streak + 1 : 1;
        a.LastPlayed = DateTime.Today;
        a.StreakExpiry = DateTime.Today.AddDays(2);

        var completed = "0";
        if (category > 0 && correct == 10)
        {
            a.Completed.Add(category);
            completed = "1";
        }

        var duelField = "0";
        var duel = challenge == "" ? null : duels.FirstOrDefault(d => d.Key == challenge);
        if (duel != null)
        {
            var isCreator = duel.Creator == a;
            if (isCreator) { duel.CreatorCorrect = correct; duel.CreatorStake = token.Amount; }
            else { duel.TakerCorrect = correct; duel.TakerStake = token.Amount; }
            var otherCorrect = isCreator ? duel.TakerCorrect : duel.CreatorCorrect;
            if (otherCorrect == null)
            {
                duelField = "1";
            }
            else
            {
                var other = isCreator ? duel.Taker : duel.Creator;
                var stakes = duel.CreatorStake + duel.TakerStake;
                string won;
                if (otherCorrect > correct) { won = "1"; other.Coins += stakes; }
                else if (otherCorrect < correct) { won = "2"; a.Coins += stakes; }
                else { won = "0"; duel.Creator.Coins += duel.CreatorStake; duel.Taker.Coins += duel.TakerStake; }
                duel.Reported = isCreator;
                duelField = "2<field>" + won + "<field>" + other.Name + "<field>" + otherCorrect;
            }
        }

        var monthEnd = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), 12, 0, 0);
        return "1," + a.XP + "," + a.Streak + "," + StreakCountdown(a) + ":" + Countdown(monthEnd < DateTime.Now ? DateTime.Now : monthEnd) + "," + a.Diamonds + ","
            + (league ? Countdown(DateTime.Today.AddDays(1)) : "") + "," + a.Coins + "," + correct + "," + completed + "," + duelField + "," + a.Bullion;
    }
}
