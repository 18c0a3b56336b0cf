/*
 * Checks the quiz, coin, league, duel and shop flows end to end. Each test starts its own Server
 * and one or more App instances against it, sends App.Do text commands (tap, type, accept, cancel,
 * wait, show and so on) and asserts on the text each call returns. A test that needs a second
 * account first disposes one App and then opens another on the same server, and passing a saved
 * Home lets the new App see what the earlier one stored. Two tests dispose the server and start a
 * new one on the saved port, so that the app's session fails mid-flow. The expected balances count
 * from the seeded accounts, for example the agent's 30 sovereigns.
 */
using Xunit;

namespace JamesBondFanQuiz.Tests
{
    /// <summary>Game, coin and shop jobs, driven through the host as a user would.</summary>
    public class GameTests
    {
        /// <summary>
        /// Seeded accounts: the agent has progress (620 XP, 30 sovereigns and the other balances
        /// asserted in HomeTests), the recruit is below 500 XP with no sovereigns, and the rival's
        /// login raises a Streak Ended alert.
        /// </summary>
        const string Agent = "agent@example.com", AgentPassword = "Licence007";
        const string Rival = "rival@example.com", RivalPassword = "Rival0070";
        const string Recruit = "recruit@example.com", RecruitPassword = "Recruit007";

        [Fact]
        public void PractiseQuizShowsTheScorePageWithItsBanner()
        {
            using var server = new Server();
            using var app = new App(server);
            // With no login, accepting the ad prompt and tapping Fan Quiz gives a practise quiz,
            // which raises no reward alert and starts at question 1.
            var quiz = app.Do("accept", "tap btnFanQuiz", "show");
            Assert.DoesNotContain("Reward Earned", quiz);
            Assert.Contains("label LblQuestionNo: Question 1", quiz);
            // With 0 passed, the score later shares as 0/150. Being logged out, the score page
            // offers login instead of the Quiz Review alert that a logged-in quiz raises.
            app.PlayQuiz(0);
            var score = app.Do("show");
            Assert.DoesNotContain("Quiz Review", score);
            Assert.Contains("label LblLogin: Login or register to save your score", score);
            Assert.Contains("label LblHeader: Bond Film Night", score);
            // Both the banner tap and the share button show their effect in the Do output, as
            // "opened:" and "shared:" lines, and the page stays the same.
            Assert.Contains("opened: https://www.example.com/bond-films/", app.Do("tap BannerAd"));
            Assert.Contains("shared: I just scored 0/150 on The Ultimate James Bond Fan Quiz.", app.Do("tap BtnShareScore"));
            // The next advert comes from the stored offset: the unlock advert, with the price.
            var unlock = app.Do("offline", "online", "show");
            Assert.Contains("label LblMainText: Unlock the full version and remove all ads for £3.99", unlock);
            // Tapping the unlock banner goes to the full-version page, and two backs reach
            // MainPage again.
            Assert.Contains("== Purchase Full Version", app.Do("tap BannerAd", "show"));
            Assert.Contains("== MainPage", app.Do("back", "back", "show"));
        }

        [Fact]
        public void QuizIsPlayedAndItsScoreSaved()
        {
            using var server = new Server();
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            // Logged in, the Fan Quiz opens with the first answer button still blank, and the
            // regex accepts it whether or not it is disabled.
            var first = app.Do("tap btnFanQuiz", "show");
            Assert.Matches("button BtnAnswer1: ( \\(disabled\\))?\n", first);
            // The first question is left to time out: it counts as wrong.
            var timedOut = app.Do("wait 17", "show");
            // After 17 simulated seconds the timer reads 00, the frame takes #FF6347 and the
            // answer buttons are disabled.
            Assert.Contains("label LblTimer: 00", timedOut);
            Assert.Contains("frame QuestionFrame: #FF6347", timedOut);
            Assert.Contains("button BtnAnswer1: ", timedOut);
            Assert.Contains("(disabled)", timedOut.Split('\n').First(l => l.Contains("BtnAnswer1")));
            // BtnNext moves past the timed-out question before PlayQuiz answers the rest.
            app.Do("tap BtnNext");
            var quiz = app.PlayQuiz(3, 9);
            Assert.Contains("alert: Trivia", quiz);
            // #32CD32 is the frame colour asserted here after the answered questions, against
            // #FF6347 after the timeout.
            Assert.Contains("frame QuestionFrame: #32CD32", quiz);
            // Logged in, the end of the quiz raises Quiz Review saying points and XP were saved.
            // Accepting it shows the score page with notifications 101 and 102 scheduled.
            Assert.Contains("alert: Quiz Review | Your points & XP have been saved | OK", quiz);
            var score = app.Do("accept", "show");
            Assert.Contains("notification 101: Your daily streak runs out soon!", score);
            Assert.Contains("notification 102: Last chance to win league prizes this month!", score);
            Assert.Contains("label LblXPTotal: XP earned: 6", score);
            var home = app.Do("back", "show");
            // The 6 XP earned takes the agent from 620 (its login total) to 626, and the streak
            // footer moves from 12 to 13.
            Assert.Contains("label LblXP: XP: 626", home);
            Assert.Contains("label LblStreakFooter: 13", home);
        }

        [Fact]
        public void SuperFanNeeds500XP()
        {
            using var server = new Server();
            using (var agent = new App(server))
            {
                agent.AcceptAdsAndLogin(Agent, AgentPassword);
                // "wait 2" gives the SuperFan question time to load before show.
                var superFan = agent.Do("tap btnSuperFanQuiz", "wait 2", "show");
                var question = superFan.Split('\n').First(l => l.Contains("LblQuestion: "));
                // The question must end with the fourth column of some Repo row whose second
                // column is "2", so it came from that subset.
                Assert.Contains(Repo.Questions().Where(q => q[1] == "2"), q => question.EndsWith(q[3]));
            }
            // The port is read before the dispose, so the replacement Server listens where the
            // running App already connects.
            var port = server.Port;
            using var app = new App(server);
            app.AcceptAdsAndLogin(Recruit, RecruitPassword);
            // The recruit is below 500 XP, so the quiz, league and duel SuperFan variants each
            // refuse with an unlock alert. Each "accept" dismisses the alert before it.
            Assert.Contains("alert: Unlock SuperFan Quiz At 500 XP", app.Do("tap btnSuperFanQuiz"));
            Assert.Contains("alert: Unlock SuperFan Quiz League At 500 XP", app.Do("accept", "tap imgTabA", "tap BtnSuperFanQuizLeague"));
            Assert.Contains("alert: Unlock SuperFan Quiz Duel At 500 XP", app.Do("accept", "tap imgTabD", "tap BtnHeadToHeadSuperFanQuiz"));
            app.Do("accept", "tap imgTabB", "tap btnFanQuiz");
            // The server loses its sessions mid-quiz, so the submission is refused with its message.
            server.Dispose();
            using var restarted = new Server(port);
            var refused = app.PlayQuiz(0);
            Assert.Contains("alert: Error | Your session has expired - please log in again | OK", refused);
            // After the refused save the recruit is still below 500 XP, so the SuperFan gates are
            // unchanged.
            Assert.Contains("alert: Unlock SuperFan Quiz At 500 XP", app.Do("accept", "tap btnSuperFanQuiz"));
            Assert.Contains("alert: Unlock SuperFan Quiz League At 500 XP", app.Do("accept", "tap imgTabA", "tap BtnSuperFanQuizLeague"));
        }

        [Fact]
        public void LeagueEntryIsChargedAndSubmitted()
        {
            using var server = new Server();
            using (var recruit = new App(server))
            {
                recruit.AcceptAdsAndLogin(Recruit, RecruitPassword);
                // The recruit holds no sovereigns, so the league entry asks to watch an advert
                // instead of charging.
                Assert.Contains("alert: Watch Advert? | League entry costs 1 gold sovereign", recruit.Do("tap imgTabA", "tap BtnFanQuizLeague"));
            }
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            // The agent has no entry today, so the price label announces the free first entry.
            Assert.Contains("label LblLeagueEntryPrice: First league entry of the day is free - use it now!", app.Do("tap imgTabA", "show"));
            app.Do("tap BtnFanQuizLeague");
            var quiz = app.PlayQuiz(1);
            Assert.Contains("alert: Quiz Review | Your points & XP have been saved and league entry has been submitted - good luck!", quiz);
            var score = app.Do("accept", "show");
            // The entry was free, so the balance stays at 30, and the label now shows the
            // 1-sovereign price for the next entry.
            Assert.Contains("label LblCoins: Gold Sovereigns: 30", score);
            Assert.Contains("label LblLeagueEntryPrice: League entry costs 1 gold sovereign", score);
            // The final page's Watch Ad earns a sovereign.
            Assert.Contains("alert: Reward Earned | 1 Gold Sovereign Earned", app.Do("tap BtnWatchAd"));
            // 30 plus 1 from the advert gives 31.
            Assert.Contains("label LblCoins: Gold Sovereigns: 31", app.Do("accept", "show"));
            // With 31 sovereigns the second entry goes straight to QuizPage, and backing out shows
            // 31 - 1 = 30 in the footer.
            var second = app.Do("tap BtnFanQuizLeague", "show");
            Assert.Contains("== QuizPage", second);
            Assert.Contains("label LblCoinsFooter: 30", app.Do("back", "show"));
        }

        [Fact]
        public void CategoryQuizIsChargedAndCompleted()
        {
            using var server = new Server();
            using (var recruit = new App(server))
            {
                recruit.AcceptAdsAndLogin(Recruit, RecruitPassword);
                // With no sovereigns, choosing Missions prompts for an advert. Accepting credits
                // 1, and BtnWatchAd on the same page credits another, for 2.
                Assert.Contains("alert: Watch Advert? | Each category quiz costs 1 gold sovereign", recruit.Do("tap TbiCategory", "tap Missions"));
                Assert.Contains("alert: Reward Earned | 1 Gold Sovereign Earned", recruit.Do("accept"));
                Assert.Contains("label LblCoins: Gold Sovereigns: 1", recruit.Do("accept", "show"));
                Assert.Contains("alert: Reward Earned", recruit.Do("tap BtnWatchAd"));
                Assert.Contains("label LblCoins: Gold Sovereigns: 2", recruit.Do("accept", "show"));
            }
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            var categories = app.Do("tap TbiCategory", "show");
            Assert.Contains("label: Villains", categories);
            // The uncompleted Villains category is drawn with #000000, and after completion it
            // shows #32CD32.
            Assert.Contains("tappable: #000000", categories);
            var quiz = app.Do("tap Villains", "wait 2", "show");
            var question = quiz.Split('\n').First(l => l.Contains("LblQuestion: "));
            // Only rows whose third column is "1" can supply the Villains question.
            Assert.Contains(Repo.Questions().Where(q => q[2] == "1"), q => question.EndsWith(q[3]));
            // Playing 10 marks the category as completed, and the review alert adds that to its
            // message.
            Assert.Contains("alert: Quiz Review | Your points & XP have been saved  New category completed!", app.PlayQuiz(10));
            var again = app.Do("accept", "tap imgTabC", "tap BtnCategoryQuiz", "show");
            // The category quiz cost 1 (30 - 1 = 29), and Villains now shows the completed colour.
            Assert.Contains("label LblCoins: Gold Sovereigns: 29", again);
            Assert.Contains("tappable: #32CD32", again);
            // Reopening the completed category still opens QuizPage, and the footer reads 29 after
            // backing out.
            Assert.Contains("== QuizPage", app.Do("tap Villains", "show"));
            Assert.Contains("label LblCoinsFooter: 29", app.Do("back", "show"));
        }

        [Fact]
        public void DuelIsTakenUpAndReported()
        {
            using var server = new Server();
            string home;
            using (var agent = new App(server))
            {
                // Home is captured before login, so a later App can reopen the same stored state.
                home = agent.Home;
                agent.AcceptAdsAndLogin(Agent, AgentPassword);
                // With no waiting challenge there is no opponent. Accepting starts a quiz whose
                // result is submitted as a challenge.
                Assert.Contains("alert: No Duel Opponent Available", agent.Do("tap imgTabD", "tap BtnHeadToHeadFanQuiz"));
                agent.Do("accept");
                Assert.Contains("alert: Quiz Review | Your duel challenge has been submitted.", agent.PlayQuiz(5));
            }
            using (var rival = new App(server))
            {
                // "accept" answers the ad prompt. The "cancel" after Login dismisses the alert the
                // rival's login raises, which EndedStreakIsKeptWithAStreakFreeze shows is Streak
                // Ended!.
                rival.Do("accept");
                rival.Login(Rival, RivalPassword);
                Assert.Contains("alert: Duel Opponent Selected | Your duel is against Agent. Good luck!", rival.Do("cancel", "tap imgTabD", "tap BtnHeadToHeadFanQuiz"));
                rival.Do("accept");
                // The rival answers 3 against the agent's 5, and the review reports the agent's
                // win from the rival's side.
                Assert.Contains("alert: Quiz Review | Agent won against you 5 - 3", rival.PlayQuiz(3));
            }
            using var again = new App(server, home);
            // Reopening the agent's home reports the same duel on startup, with the scores written
            // 3 - 5.
            Assert.Contains("alert: Duel Results | You won against Rival 3 - 5", again.Startup);
        }

        [Fact]
        public void WatchingAnAdEarnsASovereign()
        {
            using var server = new Server();
            string home;
            using (var app = new App(server))
            {
                home = app.Home;
                app.AcceptAdsAndLogin(Agent, AgentPassword);
                // A Fan Quiz left at once leaves the Watch Ad button working after its ad.
                app.Do("tap btnFanQuiz", "back");
                // Each advert credits one sovereign, so 30 + 2 = 32 on the coins tab.
                Assert.Contains("alert: Reward Earned | 1 Gold Sovereign Earned", app.Do("tap ImgTab2", "tap BtnWatchAd"));
                Assert.Contains("alert: Reward Earned", app.Do("accept", "tap BtnWatchAd"));
                Assert.Contains("label LblCoins: Gold Sovereigns: 32", app.Do("accept", "show"));
                // The coins footer image offers the same advert, and accepting its reward gives
                // 33.
                Assert.Contains("alert: Reward Earned", app.Do("tap ImgCoinsFooter", "accept"));
                Assert.Contains("label LblCoinsFooter: 33", app.Do("accept", "show"));
            }
            using var again = new App(server, home);
            // A new App on the same home still shows 33, so the balance is stored.
            Assert.Contains("label LblCoinsFooter: 33", again.Do("show"));
        }

        [Fact]
        public void SovereignsAreExchangedForAStreakFreeze()
        {
            using var server = new Server();
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            // The exchange takes 30 sovereigns to 5 and freezes from 2 to 3, so a freeze costs 25
            // here. With 5 left the exchange button is not shown.
            Assert.Contains("alert: Streak Freeze Added", app.Do("tap ImgTab2", "tap BtnExchangeCoins"));
            var after = app.Do("accept", "show");
            Assert.Contains("label LblCoins: Gold Sovereigns: 5", after);
            Assert.Contains("label LblStreakFreezeFooter: 3", after);
            Assert.DoesNotContain("button BtnExchangeCoins", after);
        }

        [Fact]
        public void EndedStreakIsKeptWithAStreakFreeze()
        {
            using var server = new Server();
            using (var shop = new App(server))
            {
                // The first App accepts the Streak Ended alert, which opens the freeze shop. The
                // second App cancels it instead and spends a freeze from the streak tab.
                var ended = shop.AcceptAdsAndLogin(Rival, RivalPassword);
                Assert.Contains("alert: Streak Ended!", ended);
                Assert.Contains("== Purchase Streak Freezes", shop.Do("accept", "show"));
            }
            string home;
            using (var app = new App(server))
            {
                home = app.Home;
                var ended = app.AcceptAdsAndLogin(Rival, RivalPassword);
                Assert.Contains("alert: Streak Ended!", ended);
                var zero = app.Do("cancel", "tap ImgTab3", "show");
                Assert.Contains("label LblStreak: Daily Streak: 0", zero);
                // After cancelling, the streak reads 0. Using a freeze restores it to 9 and leaves
                // 0 freezes, and the use button is no longer shown.
                var kept = app.Do("tap BtnUseStreakFreeze", "show");
                Assert.Contains("label LblStreak: Daily Streak: 9", kept);
                Assert.Contains("label LblStreakFreezes: Streak Freezes: 0", kept);
                Assert.DoesNotContain("button BtnUseStreakFreeze", kept);
            }
            using var again = new App(server, home);
            // The restored streak is stored, so reopening the same home raises no Streak Ended
            // alert.
            Assert.DoesNotContain("Streak Ended!", again.Startup);
        }

        [Fact]
        public void StreakFreezeShopShowsPricesAndChargesNothingUnpaid()
        {
            using var server = new Server();
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            var shop = app.Do("tap TbiShop", "show");
            Assert.Contains("button BtnPurchase1DayFreeze: Buy for £0.99", shop);
            Assert.Contains("button BtnPurchase10DayFreeze: Buy for £4.99", shop);
            // Tapping the 3-day pack without a completed store purchase stays on the shop and
            // leaves the 2 freezes unchanged.
            var unpaid = app.Do("tap BtnPurchase3DayFreeze", "show");
            Assert.Contains("== Purchase Streak Freezes", unpaid);
            Assert.Contains("label LblStreakFreezes: Streak Freezes: 2", unpaid);
        }

        [Fact]
        public void FullVersionStaysOpenWhenUnpaid()
        {
            using var server = new Server();
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            var page = app.Do("tap TbiProfile", "tap BtnUnlockFullVersion", "show");
            Assert.Contains("button BtnPurchaseFullVersion: Upgrade To Full Version (£3.99)", page);
            // Tapping the upgrade button without a completed purchase leaves the app on the same
            // page.
            Assert.Contains("== Purchase Full Version", app.Do("tap BtnPurchaseFullVersion", "show"));
            Assert.Contains("switch SwtAdPersonalisation", app.Do("back", "back", "tap TbiHelp", "show"));
        }

        [Fact]
        public void PrizesAreClaimedWithDiamondsAndBullion()
        {
            using var server = new Server();
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            var prizes = app.Do("tap BtnViewPrizes", "show");
            // The agent starts with 6 diamonds and 150 bullion. One exchange turns 100 bullion
            // into a diamond (150 to 50, 6 to 7), after which the exchange button is not shown.
            Assert.Contains("label LblDiamonds: Diamonds: 6", prizes);
            Assert.Contains("label LblIngots: Gold Bullion: 150", prizes);
            Assert.Contains("alert: Diamond Added", app.Do("tap BtnExchangeIngots"));
            var swapped = app.Do("accept", "show");
            Assert.Contains("label LblIngots: Gold Bullion: 50", swapped);
            Assert.Contains("label LblDiamonds: Diamonds: 7", swapped);
            Assert.DoesNotContain("button BtnExchangeIngots", swapped);
            // The ebook first asks to confirm the e-mail address. Cancelling charges nothing,
            // accepting costs 5 diamonds (7 to 2), and the prize page then no longer offers the
            // ebook.
            Assert.Contains("alert: Confirm your e-mail address", app.Do("tap BtnPurchaseJBQEbook"));
            Assert.Contains("label LblDiamonds: Diamonds: 7", app.Do("cancel", "show"));
            Assert.Contains("label LblDiamonds: Diamonds: 2", app.Do("tap BtnPurchaseJBQEbook", "accept", "show"));
            Assert.DoesNotContain("button BtnPurchaseJBQEbook", app.Do("back", "tap BtnViewPrizes", "show"));
        }
    }
}
