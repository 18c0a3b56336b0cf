/*
 * Checks account and page behaviour through App.Do commands against a per-test Server, asserting
 * on the returned text. It covers the ad-personalisation prompt, the home tabs, login,
 * registration, password reset, logout, profile edits, the purchases list, the Help switch, high
 * scores and offline handling. Validation failures come back in one label with the messages joined
 * by " | ", so one Contains checks several rules at once. Reopening an App with a saved Home
 * checks what was kept between starts.
 */
using Xunit;

namespace JamesBondFanQuiz.Tests
{
    /// <summary>Account and page jobs, driven through the host as a user would.</summary>
    public class HomeTests
    {
        const string Agent = "agent@example.com", AgentPassword = "Licence007";

        [Fact]
        public void LoggedOutHomeAsksForAdChoiceOnce()
        {
            using var server = new Server();
            string home;
            // The using block disposes the first App before the second opens the same home, so the
            // second start sees only what the first stored.
            using (var app = new App(server))
            {
                home = app.Home;
                // A fresh start schedules notification 100 and raises the ad-personalisation
                // alert.
                Assert.Contains("notification 100: Want to win prizes", app.Startup);
                Assert.Contains("alert: Ad Personalisation", app.Startup);
                // "cancel" declines personalisation: the privacy-policy page opens and the Help
                // switch later reads off.
                var screen = app.Do("cancel", "show");
                Assert.Contains("opened: https://www.quizhost.example/app-privacy-policy/", screen);
                Assert.Contains("label LblXPHeader: Practise", screen);
                Assert.Contains("label LblXP: XP: 0", screen);
                Assert.Contains("toolbar TbiLogin: Login/Register", screen);
                // Logged out, the Profile, Categories and Shop toolbar items are disabled while
                // Fan Quiz stays available.
                Assert.Contains("toolbar TbiProfile: Profile (disabled)", screen);
                Assert.Contains("toolbar TbiCategory: Categories (disabled)", screen);
                Assert.Contains("toolbar TbiShop: Shop (disabled)", screen);
                Assert.Contains("button btnFanQuiz: Fan Quiz", screen);
                Assert.Contains("switch SwtAdPersonalisation: off", app.Do("tap TbiHelp", "show"));
            }
            using (var again = new App(server, home))
                Assert.DoesNotContain("alert: Ad Personalisation", again.Startup);
        }

        [Fact]
        public void HomeTabsShowTheirContent()
        {
            using var server = new Server();
            using var app = new App(server);
            app.Do("accept");
            // Each tab tap swaps its image to the selected one and shows its own labels. Logged
            // out, the league tab invites login and hides the XP header.
            var league = app.Do("tap imgTabA", "show");
            Assert.Contains("image imgTabA: leagueselected.svg", league);
            Assert.Contains("Login or register to enter", league);
            Assert.DoesNotContain("label LblXPHeader", league);
            Assert.Contains("image imgTabC: categoryselected.svg", app.Do("tap imgTabC", "show"));
            var duel = app.Do("tap imgTabD", "show");
            Assert.Contains("image imgTabD: headtoheadselected.svg", duel);
            Assert.Contains("label LblHeadToHeadHeader: Head-to-head", duel);
            var coins = app.Do("tap ImgTab2", "show");
            Assert.Contains("image ImgTab2: coinsselected.svg", coins);
            Assert.Contains("label LblCoins: Gold Sovereigns: 0", coins);
            Assert.Contains("label LblStreak: Daily streak: 0", app.Do("tap ImgTab3", "show"));
            Assert.Contains("label LblDiamonds: Diamonds: 0", app.Do("tap ImgTab1", "show"));
            // Logged out, coming back to the page forces the XP tab.
            var back = app.Do("tap TbiHelp", "back", "show");
            Assert.Contains("image imgTabB: xpselected.svg", back);
            Assert.Contains("label LblXPHeader: Practise", back);
            // Login returns the home text, which now shows the agent's 620 XP and, on the streak
            // tab, 2 freezes.
            Assert.Contains("label LblXP: XP: 620", app.Login(Agent, AgentPassword));
            Assert.Contains("label LblStreakFreezes: Streak Freezes: 2", app.Do("tap ImgTab3", "show"));
        }

        [Fact]
        public void LoginShowsTheAccountAndRemembersIt()
        {
            using var server = new Server();
            using var app = new App(server);
            app.Do("accept", "tap TbiLogin");
            // Both empty fields are reported in one label, joined by " | ".
            var empty = app.Do("tap BtnSubmitLogin", "show");
            Assert.Contains("label LblLoginErrorMessages: E-mail Address is empty | Password is empty", empty);
            // The e-mail stays typed from here on, and the next step only retypes the password.
            var wrong = app.Do("type TxtLoginEmail " + Agent, "type TxtLoginPassword nope", "tap BtnSubmitLogin", "show");
            Assert.Contains("label LblLoginErrorMessages: Incorrect e-mail address or password", wrong);
            // Checking remember keeps the e-mail, password and checkbox, which the login page
            // refills after a later logout.
            var home = app.Do("type TxtLoginPassword " + AgentPassword, "check ChkLoginRememberLoginDetails", "tap BtnSubmitLogin", "show");
            // The agent's seeded balances are 620 XP, a 12-day streak, 30 sovereigns, 6 diamonds,
            // 150 bullion and 2 freezes, and other tests count from these.
            Assert.Contains("notification 100: Got a minute to earn some more XP?", home);
            Assert.Contains("toolbar TbiLogin: Logout", home);
            Assert.Contains("label LblXP: XP: 620", home);
            Assert.Contains("label LblStreakFooter: 12", home);
            Assert.Contains("label LblCoinsFooter: 30", home);
            Assert.Contains("label LblDiamondsFooter: 6", home);
            Assert.Contains("label LblIngotFooter: 150", home);
            Assert.Contains("label LblStreakFreezeFooter: 2", home);
            // Its purchases came with the login.
            Assert.Contains("label: 3 streak freeze days", app.Do("tap TbiProfile", "tap TbiPurchases", "show"));
            // Changing only the display name keeps the remembered password.
            Assert.Contains("alert: Account Details Updated", app.Do("back", "type txtDisplayName Bond", "type txtOldPassword " + AgentPassword, "tap btnSubmitProfileUpdate"));
            // The first TbiLogin tap logs out and the second opens the login page, which comes
            // back prefilled from the remembered details.
            var again = app.Do("accept", "back", "tap TbiLogin", "tap TbiLogin", "show");
            Assert.Contains("entry TxtLoginEmail: " + Agent, again);
            Assert.Contains("entry TxtLoginPassword: " + AgentPassword, again);
            Assert.Contains("checkbox ChkLoginRememberLoginDetails: [x]", again);
        }

        [Fact]
        public void RegisterChecksItsFieldsAndLogsIn()
        {
            using var server = new Server();
            using var app = new App(server);
            app.Do("accept", "tap TbiLogin", "tap Register");
            // Each failing rule adds a message: the commas in all three fields, a short password
            // with no uppercase letter or digit, and a repeat field never typed, so the passwords
            // don't match.
            var messages = app.Do("type TxtRegisterEmail a,b@example.com", "type TxtRegisterPassword short,", "type TxtRegisterDisplayName Q,", "tap BtnSubmitRegistration", "show");
            Assert.Contains("E-mail addresses cannot contain a comma | Password length must be greater than 8 characters | Password must include at least 1 uppercase character"
                + " | Password must include at least 1 number | Password must not contain a comma | Passwords don't match | Display Name must not contain a comma", messages);
            // With valid fields but an e-mail already in use, registration is refused with the
            // duplicate-account message.
            var taken = app.Do("type TxtRegisterEmail agent@example.com", "type TxtRegisterPassword Password12", "type TxtRegisterRepeatPassword Password12",
                "type TxtRegisterDisplayName Quartermaster", "tap BtnSubmitRegistration", "show");
            Assert.Contains("label LblRegisterErrorMessages: An account with that e-mail address already exists", taken);
            // Only the e-mail is retyped, and the password, repeat and display name typed before
            // stay in their entries.
            var created = app.Do("type TxtRegisterEmail q@example.com", "tap BtnSubmitRegistration");
            Assert.Contains("alert: Account Created | You are now logged in", created);
            var home = app.Do("accept", "show");
            Assert.Contains("toolbar TbiLogin: Logout", home);
            // The new account starts at 0 XP, and its display name appears on the profile.
            Assert.Contains("label LblXP: XP: 0", home);
            Assert.Contains("entry txtDisplayName: Quartermaster", app.Do("tap TbiProfile", "show"));
        }

        [Fact]
        public void PasswordResetIsRequested()
        {
            using var server = new Server();
            using var app = new App(server);
            app.Do("accept", "tap TbiLogin");
            // Forgot password needs an e-mail first. A known address gets the reset alert and an
            // unknown one gets the not-found message.
            Assert.Contains("label LblLoginErrorMessages: E-mail Address is empty", app.Do("tap BtnForgotPassword", "show"));
            Assert.Contains("alert: Password Reset Link Sent", app.Do("type TxtLoginEmail " + Agent, "tap BtnForgotPassword"));
            var unknown = app.Do("accept", "type TxtLoginEmail nobody@example.com", "tap BtnForgotPassword", "show");
            Assert.Contains("label LblLoginErrorMessages: No account was found with that e-mail address", unknown);
        }

        [Fact]
        public void LogoutKeepsOnlyARememberedAccount()
        {
            using var server = new Server();
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            // Tapping TbiLogin while logged in logs out, so the toolbar reverts and XP shows 0.
            var loggedOut = app.Do("tap TbiLogin", "show");
            Assert.Contains("toolbar TbiLogin: Login/Register", loggedOut);
            Assert.Contains("label LblXP: XP: 0", loggedOut);
            // Without remember, the login page opens with an empty e-mail entry.
            Assert.Contains("entry TxtLoginEmail:  [", app.Do("tap TbiLogin", "show"));
            // This login is remembered, then the last TbiLogin tap logs out again.
            app.Do("type TxtLoginEmail " + Agent, "type TxtLoginPassword " + AgentPassword, "check ChkLoginRememberLoginDetails", "tap BtnSubmitLogin", "tap TbiLogin");
            var remembered = app.Do("tap TbiLogin", "show");
            Assert.Contains("entry TxtLoginEmail: " + Agent, remembered);
            // The remembered row keeps no progress: the home page shows none while logged out.
            Assert.Contains("label LblXP: XP: 0", app.Do("back", "show"));
        }

        [Fact]
        public void ProfileIsEditedOnTheServer()
        {
            using var server = new Server();
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            var profile = app.Do("tap TbiProfile", "show");
            Assert.Contains("entry txtEmail: " + Agent, profile);
            Assert.Contains("checkbox ChkSendNewsletter: [x]", profile);
            Assert.Contains("button BtnUnlockFullVersion: Unlock Full Version (£3.99)", profile);
            // Typing only a display name leaves the update button disabled. Below, it is tapped
            // once the old password has been typed.
            Assert.Contains("button btnSubmitProfileUpdate: Update Account Details (disabled)", app.Do("type txtDisplayName Bond", "show"));
            // The new-password rules are reported even with a wrong current password: length,
            // uppercase, digit and mismatch.
            var invalid = app.Do("type txtNewPassword abc", "type txtRepeatPassword abd", "type txtOldPassword wrong", "tap btnSubmitProfileUpdate", "show");
            Assert.Contains("Password length must be greater than 8 characters | Password must include at least 1 uppercase character | Password must include at least 1 number | Passwords don't match", invalid);
            // Typing empty new passwords clears them, so only the wrong current password remains
            // to be reported.
            var refused = app.Do("type txtNewPassword ", "type txtRepeatPassword ", "type txtOldPassword wrong", "tap btnSubmitProfileUpdate", "show");
            Assert.Contains("label lblErrorMessages: Your current password is incorrect", refused);
            // With the right current password the name change is saved, and it reappears when the
            // profile is reopened.
            Assert.Contains("alert: Account Details Updated", app.Do("type txtOldPassword " + AgentPassword, "tap btnSubmitProfileUpdate"));
            Assert.Contains("entry txtDisplayName: Bond", app.Do("accept", "back", "tap TbiProfile", "show"));
        }

        [Fact]
        public void PurchasesAreListedAndKeptWhenTheServerFails()
        {
            using var server = new Server();
            using (var recruit = new App(server))
            {
                recruit.AcceptAdsAndLogin("recruit@example.com", "Recruit007");
                // The recruit has made no purchases, so the list shows its empty message.
                Assert.Contains("label: You have not made any purchases yet", recruit.Do("tap TbiProfile", "tap TbiPurchases", "show"));
            }
            // The port is read before the dispose, so the replacement Server listens where the App
            // connects.
            var port = server.Port;
            using var app = new App(server);
            app.AcceptAdsAndLogin(Agent, AgentPassword);
            // The server loses its sessions: the purchases saved at login stay listed.
            server.Dispose();
            using var restarted = new Server(port);
            // Without the old session the purchases request ends in an error alert, but after
            // accepting it the list kept from login is still shown.
            Assert.Contains("alert: Error", app.Do("tap TbiProfile", "tap TbiPurchases"));
            Assert.Contains("label: 3 streak freeze days", app.Do("accept", "show"));
        }

        [Fact]
        public void HelpSwitchStoresTheAdChoice()
        {
            using var server = new Server();
            using var app = new App(server);
            var help = app.Do("accept", "tap TbiHelp", "show");
            // Accepting the startup prompt leaves the switch on. Toggling it and reopening Help
            // shows off, so the choice is kept.
            Assert.Contains("switch SwtAdPersonalisation: on", help);
            Assert.Contains("switch SwtAdPersonalisation: off", app.Do("toggle SwtAdPersonalisation", "back", "tap TbiHelp", "show"));
            // The Help page's privacy button opens its own page, not the one opened when the
            // startup prompt is declined.
            Assert.Contains("opened: https://www.triviahouse.example/app-privacy-policy/", app.Do("tap BtnPrivacyPolicy"));
        }

        [Fact]
        public void LeagueTableShowsItsTabsAndToolbar()
        {
            using var server = new Server();
            using var app = new App(server);
            // The high-scores page has All Time and Week tabs and a SuperFan Scores button that is
            // disabled once selected.
            var scores = app.Do("accept", "tap TbiHiScores", "show");
            Assert.Contains("button: SuperFan Scores", scores);
            Assert.Contains("label: All Time High Scores", scores);
            Assert.Contains("label: Week Scores", app.Do("tap Week", "show"));
            Assert.Contains("button: SuperFan Scores (disabled)", app.Do("tap SuperFan Scores", "show"));
            Assert.Contains("opened: https://twitter.com/example_account", app.Do("tap TbiTwitter"));
            // Logged out, the Profile item leads to Login, and after logging in it opens My
            // Profile.
            Assert.Contains("== Login", app.Do("tap TbiProfile", "show"));
            app.Do("type TxtLoginEmail " + Agent, "type TxtLoginPassword " + AgentPassword, "tap BtnSubmitLogin");
            Assert.Contains("== My Profile", app.Do("tap TbiProfile", "show"));
            Assert.Contains("switch SwtAdPersonalisation", app.Do("back", "tap TbiHelp", "show"));
            Assert.Contains("== Login", app.Do("back", "tap TbiLogin", "show"));
            // The coins tab's view-league button reaches the same ScoresPage.
            Assert.Contains("== ScoresPage", app.Do("back", "back", "tap ImgTab2", "tap BtnViewLeague", "show"));
        }

        [Fact]
        public void TwitterOpensTheLink()
        {
            using var server = new Server();
            using var app = new App(server);
            Assert.Contains("opened: https://twitter.com/example_account", app.Do("accept", "tap TbiTwitter"));
        }

        [Fact]
        public void OfflineBlocksTheQuizzes()
        {
            using var server = new Server();
            using var app = new App(server);
            var offline = app.Do("accept", "offline", "show");
            Assert.Contains("label lblConnection: No Internet connection", offline);
            // Offline, Fan Quiz is input-transparent, so the tap is refused. A login attempt
            // leaves the app on the Login page with an offline message.
            Assert.Contains("refused: btnFanQuiz is InputTransparent", app.Do("tap btnFanQuiz"));
            var login = app.Do("tap TbiLogin", "type TxtLoginEmail " + Agent, "type TxtLoginPassword " + AgentPassword, "tap BtnSubmitLogin", "show");
            Assert.Contains("label LblLoginConnection: You are currently offline", login);
            Assert.Contains("== Login", login);
            // Back online, the connection label goes and Fan Quiz shows with no disabled marker.
            var online = app.Do("online", "back", "show");
            Assert.DoesNotContain("lblConnection", online);
            Assert.Contains("button btnFanQuiz: Fan Quiz", online);
            Assert.DoesNotContain("btnFanQuiz: Fan Quiz (", online);
            // The login page is closed now and no longer answers the connection's changes.
            Assert.DoesNotContain("error:", app.Do("offline", "online"));
        }
    }
}
