/*
 * Main menu page of a .NET MAUI quiz app. On each appearance it loads the signed-in account from a
 * local SQLite file into the shared static objUser, resets an expired daily streak and schedules a
 * reminder notification. It then shows or hides menus and buttons according to login state, XP and
 * connectivity. Paid actions such as league entry, duels, coin exchange, streak freezes and reward
 * claims are GET requests to the web service, whose replies are comma-separated with a status
 * first; on success, the account row with Id 1 is rewritten to match. WatchAd only requests a
 * rewarded ad, and the ad event handlers wired in the constructor finish the flow: they stop the
 * load timeout, refresh the page on top, credit a coin or open the practice quiz, coordinated
 * through the static strRewardKey and blnFanQuizButtonClicked.
 */
using JamesBondFanQuiz.Models;
using Plugin.InAppBilling;
using Plugin.LocalNotification;
using Plugin.MauiMTAdmob;
using Plugin.MauiMTAdmob.Extra;
using SQLite;
using System.Net;
using System.Timers;

namespace JamesBondFanQuiz
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Stored ad-consent answer: -1 means not asked yet, 0 means non-personalised ads and 1
        /// means personalised ads. CheckAdPermission loads it from the 'AdPermission' setting row,
        /// and ShowAdsCheck does nothing while it is still -1.
        /// </summary>
        public static int intAdChoice = -1;
        /// <summary>
        /// Result of objAdvert.WasItemPurchased for the "full_version" product, and -1 until a
        /// query has returned. CheckConnection only queries while it is -1, but ShowAdsCheck
        /// queries on every call. The value 0 is the one that leads to the consent prompt and to
        /// ShowAds(true).
        /// </summary>
        public static int intFullVersion = -1;
        /// <summary>
        /// Shared advert helper: it answers the purchase queries, fetches the product price and
        /// holds AdOffset, which OnAppearing loads from the 'Ad Offset' setting row.
        /// </summary>
        public static Advertisement objAdvert = new Advertisement();
        /// <summary>
        /// Network probe whose CheckNetConnection result decides whether the game buttons are
        /// enabled and whether some service calls are attempted at all.
        /// </summary>
        public static NetConnection objNetConnection = new NetConnection();
        /// <summary>
        /// In-memory copy of the local account row with Id 1, shared through this static field by
        /// every page. OnAppearing copies values into this existing instance rather than replacing
        /// it. Successful service replies here update this object and the row together, so the two
        /// hold the same values.
        /// </summary>
        public static UserAccount objUser = new UserAccount();
        /// <summary>
        /// XP needed for the SuperFan modes. The tests use XP &lt; 500, so 499 XP keeps the
        /// SuperFan buttons grey and shows the unlock alert, while 500 XP lets them start.
        /// </summary>
        public static ushort intUnlockSuperFanXP = 500;
        public static string strDBFileName = "JamesBondQuiz.db3";
        public static string strDBFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        /// <summary>
        /// Full path of the local SQLite database. Static initialisers run in textual order, so
        /// this line has to stay below the two fields it combines. Each method opens its own
        /// short-lived connection on this path and calls CreateTable before querying, so the table
        /// exists even on a fresh install.
        /// </summary>
        public static string strDBCompletePath = Path.Combine(strDBFolderPath, strDBFileName);
        /// <summary>
        /// Rewarded ad unit passed to every LoadRewarded call in WatchAd.
        /// </summary>
        public static string strRewardedAdID = "ca-app-pub-XXXXXXXXXXXXXXXX/XXXXXXXXXX";
        /// <summary>
        /// Key for the rewarded ad in progress. WatchAd sets it to the key returned by
        /// get-reward-key for a signed-in player, or to "practise" otherwise. The reward handler
        /// sends it to check-reward-granted, and the closed handler only opens a practice quiz when
        /// it is "practise".
        /// </summary>
        public static string strRewardKey = "";
        /// <summary>
        /// Set by the Fan Quiz button when a logged-out player has to watch an ad first. The
        /// closed, failed-to-show and failed-to-load handlers read it to open the Fan quiz once the
        /// ad is over, or once it is clear that no ad will play, and then clear it.
        /// </summary>
        public static bool blnFanQuizButtonClicked = false;
        public static string strUserAgent = "com.JamesBondFanQuiz/14.0 (Android; Mobile)";
        /// <summary>
        /// Address of the quiz web service; every service call is built from it.
        /// </summary>
        public static string strWebsite = "https://app.quizserver.example/TUJBFQ/";

        /// <summary>
        /// One HttpClient reused for every web-service request this page makes.
        /// </summary>
        private HttpClient client = new HttpClient();
        /// <summary>
        /// Mirrors which branch ShowLoggedInMenu last applied.
        /// </summary>
        private bool blnLoggedIn;
        /// <summary>
        /// Token taken from the third field of a successful charge-coin reply and handed to
        /// QuizPage for league and duel games. It only belongs to a game when read straight after
        /// ChargeCoin returns true.
        /// </summary>
        private string strCoinToken = "";
        private PlayerScore objScore;
        /// <summary>
        /// True while EnableWatchAdButton has the watch-ad and practice quiz buttons disabled.
        /// </summary>
        private bool blnWatchAdClicked;
        /// <summary>
        /// One-shot five-second guard started by WatchAd; it is null whenever no ad load is being
        /// timed.
        /// </summary>
        private System.Timers.Timer adTimer;

        /// <summary>
        /// Registers this page's handlers on the process-wide rewarded-ad events. Each handler
        /// inspects the top of the navigation stack, because the ad may finish while the player is
        /// on a FinalScorePage or a QuizCategoryPage rather than on this page.
        /// </summary>
        public MainPage()
        {
            // InitializeComponent builds the named controls that the handlers below touch, so it
            // runs before they are attached.
            this.InitializeComponent();
            // Fires once an ad requested by WatchAd has loaded. With this page on top, the pending
            // timeout is cancelled so it cannot re-enable the buttons while the ad plays; other
            // pages are asked to refresh instead. The ad is then shown whichever page is on top.
            CrossMauiMTAdmob.Current.OnRewardedLoaded += (s, args) =>
            {
                if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                {
                    StopAdTimeout();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage)
                {
                    // The score page is found by type in the stack, since this handler belongs to
                    // MainPage and holds no reference to it.
                    var finalScorePage = Navigation.NavigationStack.OfType<FinalScorePage>().FirstOrDefault();
                    finalScorePage.RefreshUIAfterAdCall();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is QuizCategoryPage)
                {
                    var quizCategoryPage = Navigation.NavigationStack.OfType<QuizCategoryPage>().FirstOrDefault();
                    quizCategoryPage.RefreshUIAfterAdCall();
                }
                // The ad is shown here rather than in WatchAd because it is only ready once this
                // event arrives.
                CrossMauiMTAdmob.Current.ShowRewarded();
            };
            // Credits one gold sovereign after a rewarded ad has been watched to the end. The
            // server is asked to confirm the reward key first, so a watched ad only counts once
            // the service agrees.
            CrossMauiMTAdmob.Current.OnUserEarnedReward += async (s, args) =>
            {
                try
                {
                    // Practice ads watched while logged out earn nothing, so no claim is made for
                    // them.
                    if (strRewardKey != "practise")
                    {
                        // The session and the key from get-reward-key identify which ad view is
                        // being claimed.
                        var strURL = strWebsite + "check-reward-granted.php?session=" + objUser.SessionID + "&reward=" + strRewardKey + "";
                        var strResponseMessage = await client.GetStringAsync(strURL);

                        if (strResponseMessage != "")
                        {
                            char[] strCommaSeparator = { ',' };
                            // Replies are comma-separated with a status first. A status of "0"
                            // means refused, with the reason in the second field; any other status
                            // is treated as granted.
                            var strStatus = strResponseMessage.Split(strCommaSeparator).ToList();
                            if (strStatus[0] == "0")
                            {
                                await DisplayAlert("Error", strStatus[1], "OK");
                            }
                            else
                            {
                                // The count is raised locally by one instead of being read from
                                // the reply. For example, 4 coins become 5, and only the Coins
                                // column of row Id 1 is rewritten to match.
                                objUser.Coins += 1;

                                using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                                {
                                    conn.CreateTable<UserAccount>();

                                    conn.Query<UserAccount>("update UserAccount set Coins = " + objUser.Coins + " where Id=1");
                                }


                                // With this page on top, the whole menu is redrawn, which also
                                // shows the exchange buttons once Coins reaches 25. With another
                                // page on top, only this page's coin label is updated.
                                if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                                {
                                    ShowLoggedInMenu(true);
                                }
                                else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage ||
                                Navigation.NavigationStack.LastOrDefault() is QuizCategoryPage)
                                {
                                    LblCoins.Text = "Gold Sovereigns: " + objUser.Coins;
                                }
                                await DisplayAlert("Reward Earned", "1 Gold Sovereign Earned", "OK");
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
                }
                catch (WebException)
                {
                    await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "There was an unknown error.", "OK");
                }
                // Runs on every path, failures included, to re-grey the SuperFan buttons when XP
                // is below the unlock level after earlier calls painted them white.
                CheckSuperFanButtonStatus();
            };

            // Runs after the player dismisses an ad. With a Fan quiz click pending, a practice ad
            // leads straight into a Fan quiz. Otherwise the watch-ad controls on this page are
            // re-enabled, or the page on top is told to refresh.
            CrossMauiMTAdmob.Current.OnRewardedClosed += async (s, args) =>
            {
                if (blnFanQuizButtonClicked)
                {
                    if (strRewardKey == "practise")
                    {
                        if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                        {
                            // QuizPage is given 1 as its first argument here, as by every Fan quiz
                            // button on this page; the SuperFan buttons pass 2.
                            await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false));
                        }
                        else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage)
                        {
                            await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false));
                            // After the push, the old score page sits just below the new quiz, so
                            // removing index Count - 2 makes Back skip it. A stack ending [...,
                            // FinalScorePage, QuizPage] becomes [..., QuizPage].
                            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                        }
                    }

                    // Cleared on this path so that a later ad close is not taken as another Fan
                    // quiz request.
                    blnFanQuizButtonClicked = false;
                    CheckSuperFanButtonStatus();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                {
                    EnableWatchAdButton(true);
                }
                else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage)
                {
                    var finalScorePage = Navigation.NavigationStack.OfType<FinalScorePage>().FirstOrDefault();
                    finalScorePage.RefreshUIAfterAdCall();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is QuizCategoryPage)
                {
                    var quizCategoryPage = Navigation.NavigationStack.OfType<QuizCategoryPage>().FirstOrDefault();
                    quizCategoryPage.RefreshUIAfterAdCall();
                }
            };

            // Handles an ad that loaded but could not be shown. A pending Fan quiz still opens, so
            // the player is not blocked by a missing ad. Otherwise the controls come back and the
            // player is told that no ad is available.
            CrossMauiMTAdmob.Current.OnRewardedFailedToShow += async (sender, args) =>
            {
                if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                {
                    StopAdTimeout();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage)
                {
                    var finalScorePage = Navigation.NavigationStack.OfType<FinalScorePage>().FirstOrDefault();
                    finalScorePage.RefreshUIAfterAdCall();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is QuizCategoryPage)
                {
                    var quizCategoryPage = Navigation.NavigationStack.OfType<QuizCategoryPage>().FirstOrDefault();
                    quizCategoryPage.RefreshUIAfterAdCall();
                }

                // Same navigation as in the closed handler, including removal of a score page left
                // below the new quiz.
                if (blnFanQuizButtonClicked)
                {
                    if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                    {
                        await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false));
                    }
                    else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage)
                    {
                        await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false));
                        Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                    }
                    blnFanQuizButtonClicked = false;
                }
                else
                {
                    EnableWatchAdButton(true);
                    await DisplayAlert("No Ads Available", "There are no ads available at the moment, please try again later.", "OK");
                }
                CheckSuperFanButtonStatus();
            };

            // Same flow as the failed-to-show handler, for an ad request that never loaded.
            // Stopping the timeout here keeps OnAdTimeout from re-enabling the buttons a second
            // time later.
            CrossMauiMTAdmob.Current.OnRewardedFailedToLoad += async (sender, args) =>
            {
                if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                {
                    StopAdTimeout();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage)
                {
                    var finalScorePage = Navigation.NavigationStack.OfType<FinalScorePage>().FirstOrDefault();
                    finalScorePage.RefreshUIAfterAdCall();
                }
                else if (Navigation.NavigationStack.LastOrDefault() is QuizCategoryPage)
                {
                    var quizCategoryPage = Navigation.NavigationStack.OfType<QuizCategoryPage>().FirstOrDefault();
                    quizCategoryPage.RefreshUIAfterAdCall();
                }

                if (blnFanQuizButtonClicked)
                {
                    if (Navigation.NavigationStack.LastOrDefault() is MainPage)
                    {
                        await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false));
                    }
                    else if (Navigation.NavigationStack.LastOrDefault() is FinalScorePage)
                    {
                        await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false));
                        Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                    }
                    blnFanQuizButtonClicked = false;
                }
                else
                {
                    EnableWatchAdButton(true);
                    await DisplayAlert("No Ads Available", "There are no ads available at the moment, please try again later.", "OK");
                }
                CheckSuperFanButtonStatus();
            };
        }

        /// <summary>
        /// Runs each time the page becomes visible, including on return from a quiz, so every step
        /// re-reads the database. The account is loaded and the menu built before CheckConnection,
        /// CheckAdPermission and the connection-dependent button states, which read objUser.
        /// CheckConnection and CheckAdPermission are async void, so OnAppearing carries on past
        /// them as soon as each reaches its first await.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Paired with the removal in OnDisappearing, so only a visible MainPage reacts to
            // connectivity changes and repeated appearances do not stack duplicate handlers.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            // Set inside the first settings read and acted on after that connection has been
            // closed.
            var blnRecreateSetting = false;
            using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
            {
                conn.CreateTable<UserAccount>();
                // Only row Id 1 with LoggedIn = 1 counts as signed in; a remembered but logged-out
                // row falls to the else branch.
                var lstUsers = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");
                if (lstUsers.Count() > 0)
                {
                    // Permission is requested only when notifications are currently turned off.
                    if (await LocalNotificationCenter.Current.AreNotificationsEnabled() == false)
                    {
                        await LocalNotificationCenter.Current.RequestNotificationPermission();
                    }

                    // A reminder three days ahead is scheduled on every appearance. Both branches
                    // use NotificationId 100, so the signed-in and signed-out reminders share one
                    // id.
                    var notification = new NotificationRequest
                    {
                        NotificationId = 100,
                        CategoryType = NotificationCategoryType.Reminder,
                        Title = "Got a minute to earn some more XP?",
                        Description = "Other players are moving up the league table, don't get left behind...",
                        ReturningData = "Dummy data",
                        Schedule = new NotificationRequestSchedule
                        {
                            NotifyTime = DateTime.Now.AddDays(3)
                        }
                    };
                    await LocalNotificationCenter.Current.Show(notification);

                    // Values are copied field by field into the existing static object, so pages
                    // that already hold objUser see the new values.
                    objUser.Id = lstUsers[0].Id;
                    objUser.SessionID = lstUsers[0].SessionID;
                    objUser.LoggedIn = lstUsers[0].LoggedIn;
                    objUser.Email = lstUsers[0].Email;
                    objUser.Remember = lstUsers[0].Remember;
                    objUser.XP = lstUsers[0].XP;
                    objUser.Streak = lstUsers[0].Streak;
                    objUser.StreakExpiryDateTime = lstUsers[0].StreakExpiryDateTime;
                    objUser.StreakFreezeRemaining = lstUsers[0].StreakFreezeRemaining;
                    objUser.DateStreakExpiredMessageShown = lstUsers[0].DateStreakExpiredMessageShown;
                    objUser.Coins = lstUsers[0].Coins;
                    objUser.PrizeTokens = lstUsers[0].PrizeTokens;
                    objUser.Ingots = lstUsers[0].Ingots;

                    // A null league expiry becomes "" in memory and in the row, because
                    // ShowLoggedInMenu tests for "" before it calls Convert.ToDateTime on that
                    // value.
                    if (lstUsers[0].LeagueEntryExpiryDateTime == null)
                    {
                        objUser.LeagueEntryExpiryDateTime = "";
                        conn.Query<UserAccount>("update UserAccount set LeagueEntryExpiryDateTime = '" + objUser.LeagueEntryExpiryDateTime + "' where Id=1");
                    }
                    else
                    {
                        objUser.LeagueEntryExpiryDateTime = lstUsers[0].LeagueEntryExpiryDateTime;
                    }

                    // "nostreak" marks an account with no running streak. Any other value is
                    // parsed by Convert.ToDateTime using the current culture.
                    if (objUser.StreakExpiryDateTime != "nostreak")
                    {
                        // Once the expiry has passed, the streak is reset to 0 further down,
                        // whatever happens with the prompt.
                        if (DateTime.Now > Convert.ToDateTime(objUser.StreakExpiryDateTime))
                        {
                            // True only for the rest of the calendar day on which the streak
                            // expired. With an expiry at 20:00 on day D, expiry plus 24 hours
                            // falls on day D+1, so the test holds at 22:00 on day D but not at
                            // 08:00 on day D+1.
                            if (DateTime.Now.Date < Convert.ToDateTime(objUser.StreakExpiryDateTime).AddHours(24).Date)
                            {
                                //streak just ended
                                if (objUser.DateStreakExpiredMessageShown == "")
                                {
                                    var blnGoToShop = await DisplayAlert("Streak Ended!", "Oh no, you've missed a day's play! But you still have time to use a streak freeze. ", "Buy", "Cancel");
                                    if (blnGoToShop)
                                    {
                                        // The push is awaited, so the date is stored and the
                                        // streak reset once navigation has completed.
                                        await Navigation.PushAsync(new PurchaseStreakFreezePage());
                                    }
                                    objUser.DateStreakExpiredMessageShown = DateTime.Now.ToShortDateString();
                                    conn.Query<UserAccount>("update UserAccount set DateStreakExpiredMessageShown = '" + objUser.DateStreakExpiredMessageShown + "' where Id=1");
                                }
                                else
                                {
                                    // A date left from an earlier expiry is cleared, so the prompt
                                    // can show for this one on a later appearance.
                                    if (DateTime.Now.Date > Convert.ToDateTime(objUser.DateStreakExpiredMessageShown).Date)
                                    {
                                        objUser.DateStreakExpiredMessageShown = "";
                                        conn.Query<UserAccount>("update UserAccount set DateStreakExpiredMessageShown = '" + objUser.DateStreakExpiredMessageShown + "' where Id=1");
                                    }

                                }
                            }

                            // Zeroed in memory and in the row; using a streak freeze afterwards
                            // writes the server's streak back through UseStreakFreeze.
                            objUser.Streak = 0;
                            conn.Query<UserAccount>("update UserAccount set Streak = 0 where Id=1");
                        }
                    }

                    ShowLoggedInMenu(true);

                    // Awaited after the menu is built, so any duel-result alert appears over a
                    // drawn menu.
                    await CheckHeadToHeadScores();
                }
                else
                {
                    if (await LocalNotificationCenter.Current.AreNotificationsEnabled() == false)
                    {
                        await LocalNotificationCenter.Current.RequestNotificationPermission();
                    }

                    var notification = new NotificationRequest
                    {
                        NotificationId = 100,
                        CategoryType = NotificationCategoryType.Reminder,
                        Title = "Want to win prizes for answering James Bond questions?",
                        Description = "If you login, you can save your XP earned and win prizes!",
                        ReturningData = "Dummy data",
                        Schedule = new NotificationRequestSchedule
                        {
                            NotifyTime = DateTime.Now.AddDays(3)
                        }
                    };
                    await LocalNotificationCenter.Current.Show(notification);

                    // Signed-out defaults. SessionID "0" is the session sent when nobody is logged
                    // in, and XP 0 keeps every SuperFan gate closed.
                    objUser.XP = 0;
                    objUser.Streak = 0;
                    objUser.StreakFreezeRemaining = 0;
                    objUser.SessionID = "0";
                    objUser.Coins = 0;
                    objUser.PrizeTokens = 0;
                    objUser.Ingots = 0;
                    objUser.LeagueEntryExpiryDateTime = "";

                    ShowLoggedInMenu(false);
                }
            }

            CheckConnection();
            CheckAdPermission();

            using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
            {
                conn.CreateTable<Setting>();
                // The ad offset comes from the 'Ad Offset' row; Convert.ToInt16 needs its value to
                // be a whole number such as "0".
                var lstSettingsResult = conn.Query<Setting>("select * from Setting where Name='Ad Offset'");
                // With no row yet, 0 is used now and the row is inserted after this connection has
                // been closed.
                if (lstSettingsResult.Count() < 1)
                {
                    objAdvert.AdOffset = 0;
                    blnRecreateSetting = true;
                }
                else
                {
                    objAdvert.AdOffset = Convert.ToInt16(lstSettingsResult[0].SettingValue);
                    blnRecreateSetting = false;
                }
            }

            if (blnRecreateSetting)
            {
                using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                {
                    conn.CreateTable<Setting>();
                    conn.Query<Setting>("insert into Setting (Name, SettingValue) values ('Ad Offset', '0')");
                }
            }

            // Runs last, so button enablement reflects the current connection after the menu has
            // been built.
            CheckAndSetConnectionDependentItems();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        /// <summary>
        /// Starts the five-second wait for an ad load. Any previous timer is stopped first, so only
        /// one is ever pending, and AutoReset false makes it fire at most once.
        /// </summary>
        void StartAdTimeout()
        {
            StopAdTimeout();
            adTimer = new System.Timers.Timer(5000); // 5000 ms = 5 seconds
            adTimer.Elapsed += OnAdTimeout;
            adTimer.AutoReset = false;
            adTimer.Start();
        }

        /// <summary>
        /// Stops, unhooks and disposes the timer and clears the field. A second call does nothing,
        /// and a stopped timer no longer raises OnAdTimeout.
        /// </summary>
        void StopAdTimeout()
        {
            if (adTimer != null)
            {
                adTimer.Stop();
                adTimer.Elapsed -= OnAdTimeout;
                adTimer.Dispose();
                adTimer = null;
            }
        }

        /// <summary>
        /// Raised on a timer thread, so the UI work is posted to the main thread. It gives the
        /// buttons back when neither a load nor a failure event has arrived within five seconds; an
        /// ad that loads after that is still shown by the loaded handler.
        /// </summary>
        void OnAdTimeout(object sender, ElapsedEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {

                EnableWatchAdButton(true);
                // Ad did not load within 5 seconds, handle timeout
                StopAdTimeout();

            });
        }

        /// <summary>
        /// Restores the saved ad-consent choice and applies it to UserPersonalizedAds, asking the
        /// player once when no choice has been stored.
        /// </summary>
        private async void CheckAdPermission()
        {
            using (SQLiteConnection records = new SQLiteConnection(strDBCompletePath))
            {
                records.CreateTable<Setting>();
                var setting = records.Query<Setting>("select * from Setting where Name='AdPermission'");

                // When there isn't exactly one 'AdPermission' row, a row with Id 1 and value -1 is
                // inserted and the choice counts as not asked.
                if (setting.Count() == 1)
                {
                    intAdChoice = Convert.ToInt16(setting[0].SettingValue.ToString());
                }
                else
                {
                    intAdChoice = -1;
                    records.Query<Setting>("insert into Setting (Id, Name, SettingValue) values (1, 'AdPermission', '-1')");
                }
            }

            switch (intAdChoice)
            {
                // The prompt appears only when intFullVersion is 0. If CheckConnection's purchase
                // query has not returned yet, the value is still -1, the stored -1 stays and the
                // question is asked on a later appearance.
                case -1: //not asked yet
                    if (intFullVersion == 0)
                    {
                        // Ads stay non-personalised until the player accepts.
                        CrossMauiMTAdmob.Current.UserPersonalizedAds = false;
                        var accept = await DisplayAlert("Ad Personalisation", "This app is partially funded through the use of ads served from Google and partners who have been GDPR certified with Google. Google and partners use mobile identifiers to serve personalised ads. For details, see our Privacy Policy. To change your preferences at any time, tap the information 'i' icon at the top of the screen to change your preference. ", "Accept", "Privacy Policy");
                        // DisplayAlert returns true for the first button, Accept. The second
                        // button, Privacy Policy, records a refusal and then opens the policy page
                        // in the browser.
                        if (accept)
                        {
                            intAdChoice = 1;

                            using (SQLiteConnection records = new SQLiteConnection(strDBCompletePath))
                            {
                                records.CreateTable<Setting>();
                                records.Query<Setting>("update Setting set SettingValue = 1 where Name='AdPermission'");
                            }

                            CrossMauiMTAdmob.Current.UserPersonalizedAds = true;
                        }
                        else
                        {
                            intAdChoice = 0;

                            using (SQLiteConnection records = new SQLiteConnection(strDBCompletePath))
                            {
                                records.CreateTable<Setting>();
                                records.Query<Setting>("update Setting set SettingValue = 0 where Name='AdPermission'");
                            }

                            CrossMauiMTAdmob.Current.UserPersonalizedAds = false;

                            await Launcher.OpenAsync("https://www.quizhost.example/app-privacy-policy/");
                        }
                    }
                    break;
                case 0:
                    CrossMauiMTAdmob.Current.UserPersonalizedAds = false;
                    break;
                case 1:
                    CrossMauiMTAdmob.Current.UserPersonalizedAds = true;
                    break;
                // Any other stored value is treated as not asked in memory only; the row keeps
                // that value until a prompt overwrites it.
                default:
                    intAdChoice = -1;
                    CrossMauiMTAdmob.Current.UserPersonalizedAds = false;
                    break;
            }
        }

        /// <summary>
        /// Switches the whole menu between signed-in and signed-out layouts using objUser. It is
        /// called again after every change to coins, streak or freezes, and it only touches
        /// controls and blnLoggedIn.
        /// </summary>
        private void ShowLoggedInMenu(bool blnShowLoggedInMenu)
        {
            if (blnShowLoggedInMenu)
            {
                TbiLogin.Text = "Logout";
                TbiLogin.IconImageSource = "exit.png";
                TbiProfile.IsEnabled = true;
                TbiProfile.IconImageSource = "user.png";
                TbiShop.IsEnabled = true;
                TbiShop.IconImageSource = "store.png";
                TbiCategory.IsEnabled = true;
                TbiCategory.IconImageSource = "category.svg";
                LblXP.Text = "XP: " + objUser.XP;
                LblXPMessage.Text = "1 correct answer = 1 XP";
                LblStreak.Text = "Daily Streak: " + objUser.Streak;
                LblStreakFreezes.Text = "Streak Freezes: " + objUser.StreakFreezeRemaining;

                // Streak tiers set the multipliers: 0 to 9 days shows x1 and x2, 10 to 29 days x2
                // and x3, and 30 or more x3 and x4. The message counts down to the next tier; for
                // example, Streak 3 reads "Play 7 more days" and Streak 9 reads "Play 1 more day".
                var strDays = "days";
                if (objUser.Streak < 10) //0-9 days streak
                {
                    if ((10 - objUser.Streak) == 1)
                    {
                        strDays = "day";
                    }

                    LblStreakMessage.Text = "<p>Play " + (10 - objUser.Streak) + " more " + strDays + "<br/>for correct answers to be worth:</p>Fan Quiz - 2 XP<br/>SuperFan Quiz - 3 XP";
                    lblFanQuizXP.Text = "x1 XP";
                    lblSuperFanQuizXP.Text = "x2 XP";
                    LblFanQuizLeagueXP.Text = "x1 XP";
                    LblSuperFanQuizLeagueXP.Text = "x2 XP";
                }
                else
                {
                    // Checked before the under-30 test. For Streak 29, 30 - 29 = 1 gives "1 more
                    // day"; at 30 or above, strDays is not used.
                    if ((30 - objUser.Streak) == 1)
                    {
                        strDays = "day";
                    }

                    if (objUser.Streak < 30)
                    {
                        LblStreakMessage.Text = "<p>Play " + (30 - objUser.Streak) + " more " + strDays + "<br/>for correct answers to be worth:</p>Fan Quiz - 3 XP<br/>SuperFan Quiz - 4 XP";
                        lblFanQuizXP.Text = "x2 XP";
                        lblSuperFanQuizXP.Text = "x3 XP";
                        LblFanQuizLeagueXP.Text = "x2 XP";
                        LblSuperFanQuizLeagueXP.Text = "x3 XP";
                    }
                    else
                    {
                        LblStreakMessage.Text = "<p>Maintain streak at 30+ for correct answers to continue to be worth:</p>Fan Quiz - 3 XP<br/>SuperFan Quiz - 4 XP";
                        lblFanQuizXP.Text = "x3 XP";
                        lblSuperFanQuizXP.Text = "x4 XP";
                        LblFanQuizLeagueXP.Text = "x3 XP";
                        LblSuperFanQuizLeagueXP.Text = "x4 XP";
                    }
                }

                LblFanQuizLeagueXP.IsVisible = true;
                LblSuperFanQuizLeagueXP.IsVisible = true;
                LblStreakMessage.Text += "";
                LblStreak.IsVisible = true;
                LblStreakMessage.IsVisible = true;
                BtnBuyStreakFreeze.IsVisible = true;
                LblStreakFreezes.IsVisible = true;
                LblStreakFooter.Text = objUser.Streak.ToString();
                LblStreakFreezeFooter.Text = objUser.StreakFreezeRemaining.ToString();

                // The use-freeze button shows only within 24 hours after the expiry. With an
                // expiry at 18:00, it is visible from just after 18:00 until 18:00 the next day,
                // and hidden before the expiry or with "nostreak".
                if (objUser.StreakExpiryDateTime != "nostreak")
                {
                    if (DateTime.Now > Convert.ToDateTime(objUser.StreakExpiryDateTime) && DateTime.Now < Convert.ToDateTime(objUser.StreakExpiryDateTime).AddHours(24))
                    {
                        BtnUseStreakFreeze.IsVisible = true;
                    }
                    else
                    {
                        BtnUseStreakFreeze.IsVisible = false;
                    }
                }
                else
                {
                    BtnUseStreakFreeze.IsVisible = false;
                }

                LblCoins.IsVisible = true;
                LblCoins.Text = "Gold Sovereigns: " + objUser.Coins;
                BtnWatchAd.IsVisible = true;
                BtnWatchAdFooter.IsVisible = true;
                // The exchange buttons appear at 25 coins or more, the price the exchange
                // confirmation states.
                if (objUser.Coins >= 25)
                {
                    BtnExchangeCoins.IsVisible = true;
                    BtnExchangeCoinsStreak.IsVisible = true;
                }
                else
                {
                    BtnExchangeCoins.IsVisible = false;
                    BtnExchangeCoinsStreak.IsVisible = false;
                }
                LblCoinsFooter.Text = objUser.Coins.ToString();
                LblDiamonds.Text = "Diamonds: " + objUser.PrizeTokens;
                LblDiamondsFooter.Text = objUser.PrizeTokens.ToString();
                LblIngotFooter.Text = objUser.Ingots.ToString();

                LblLeaguePlayMessage.Text = "&lt;p&gt;Win prizes faster by earning gold sovereigns, streak freezes and XP in the quiz league&lt;/p&gt; &lt;br/&gt; Choose a difficulty to enter the league:";
                GridLeagueButtons.IsVisible = true;
                BtnFanQuizLeague.IsVisible = true;
                BtnSuperFanQuizLeague.IsVisible = true;

                // The "" test has to come first: || stops there, so Convert.ToDateTime never
                // receives empty text. An empty or past expiry means today's free league entry is
                // still available.
                if (objUser.LeagueEntryExpiryDateTime == "" || Convert.ToDateTime(objUser.LeagueEntryExpiryDateTime) < DateTime.Now)
                {
                    LblLeagueEntryPrice.Text = "First league entry of the day is free - use it now!";

                }
                else
                {
                    LblLeagueEntryPrice.Text = "League entry costs 1 gold sovereign";
                }
                LblLeagueEntryPrice.IsVisible = true;
                LblXPHeader.Text = "For XP Only";
                LblXPInstruction.Text = "No gold sovereigns needed to play, but you can still earn XP and win prizes";

                LblCategoryInstruction.Text = "Answer questions in specific James Bond categories";
                BtnCategoryQuiz.IsVisible = true;

                BtnHeadToHeadFanQuiz.IsVisible = true;
                BtnHeadToHeadSuperFanQuiz.IsVisible = true;
                lblHeadToHeadFanQuizCost.IsVisible = true;
                lblHeadToHeadSuperFanQuizCost.IsVisible = true;
                LblHeadToHeadInstruction.Text = "&lt;p&gt;Challenge other players and win Gold Sovereigns.&lt;/p&gt;&lt;br&gt;" +
                    "&lt;p&gt;Each player stakes Gold Sovereigns and answers the same 10 questions - most correct answers wins.&lt;/p&gt;&lt;br&gt;" +
                    "&lt;p&gt;The winner gets all Gold Sovereigns staked.&lt;/p&gt;";

                // Tab icons are re-synced to whichever tab content is visible, so the highlighted
                // icon and the shown panel stay in step when the page reappears.
                if (TabAContent.IsVisible)
                {
                    imgTabA.Source = "leagueselected.svg";
                    imgTabB.Source = "xp.svg";
                    imgTabC.Source = "category.svg";
                    imgTabD.Source = "headtohead.svg";
                }
                if (TabBContent.IsVisible)
                {
                    imgTabA.Source = "podium.png";
                    imgTabB.Source = "xpselected.svg";
                    imgTabC.Source = "category.svg";
                    imgTabD.Source = "headtohead.svg";
                }
                if (TabCContent.IsVisible)
                {
                    imgTabA.Source = "podium.png";
                    imgTabB.Source = "xp.svg";
                    imgTabC.Source = "categoryselected.svg";
                    imgTabD.Source = "headtohead.svg";
                }
                if (TabDContent.IsVisible)
                {
                    imgTabA.Source = "podium.png";
                    imgTabB.Source = "xp.svg";
                    imgTabC.Source = "category.svg";
                    imgTabD.Source = "headtoheadselected.svg";
                }
                if (Tab1Content.IsVisible)
                {
                    ImgTab1.Source = "diamondselected.svg";
                    ImgTab2.Source = "coinsunselected.svg";
                    ImgTab3.Source = "streakunselected.svg";
                }
                if (Tab2Content.IsVisible)
                {
                    ImgTab1.Source = "diamondunselected.svg";
                    ImgTab2.Source = "coinsselected.svg";
                    ImgTab3.Source = "streakunselected.svg";
                }
                if (Tab3Content.IsVisible)
                {
                    ImgTab1.Source = "diamondunselected.svg";
                    ImgTab2.Source = "coinsunselected.svg";
                    ImgTab3.Source = "streakselected.svg";
                }

                blnLoggedIn = true;
            }
            else
            {
                TbiLogin.Text = "Login/Register";
                TbiLogin.IconImageSource = "login.png";
                TbiProfile.IconImageSource = "blank.png";
                TbiProfile.IsEnabled = false;
                TbiShop.IconImageSource = "blank.png";
                TbiShop.IsEnabled = false;
                TbiCategory.IsEnabled = false;
                TbiCategory.IconImageSource = "blank.png";
                LblXP.Text = "XP: 0";
                LblXPMessage.Text = "Login or register to earn XP";
                LblStreak.Text = "Daily streak: 0";
                LblStreakMessage.Text = "Login or register to record your streak";
                BtnBuyStreakFreeze.IsVisible = false;
                LblStreakFreezes.Text = "Streak Freezes: 0";
                lblFanQuizXP.Text = "x1 XP";
                lblSuperFanQuizXP.Text = "x2 XP";
                LblFanQuizLeagueXP.IsVisible = false;
                LblSuperFanQuizLeagueXP.IsVisible = false;
                BtnUseStreakFreeze.IsVisible = false;
                LblCoins.Text = "Gold Sovereigns: 0";
                BtnWatchAd.IsVisible = false;
                BtnWatchAdFooter.IsVisible = false;
                BtnExchangeCoins.IsVisible = false;
                BtnExchangeCoinsStreak.IsVisible = false;
                LblDiamonds.Text = "Diamonds: 0";
                LblStreakFooter.Text = "0";
                LblCoinsFooter.Text = "0";
                LblStreakFreezeFooter.Text = "0";
                LblDiamondsFooter.Text = "0";
                LblIngotFooter.Text = "0";
                LblLeaguePlayMessage.Text = "&lt;p&gt;Win prizes faster by earning gold sovereigns, streak freezes and XP in the quiz league&lt;/p&gt; &lt;br/&gt; &lt;p&gt;Login or register to enter&lt;/p&gt;";
                GridLeagueButtons.IsVisible = false;
                BtnFanQuizLeague.IsVisible = false;
                BtnSuperFanQuizLeague.IsVisible = false;
                LblLeagueEntryPrice.IsVisible = false;
                LblXPHeader.Text = "Practise";
                LblXPInstruction.Text = "Watch an ad to practise or login to play without ad and earn XP to win prizes!";

                LblCategoryInstruction.Text = "&lt;p&gt;Answer questions in specific James Bond categories&lt;/p&gt; &lt;br/&gt; &lt;p&gt;Login or register to play&lt;/p&gt;";
                BtnCategoryQuiz.IsVisible = false;

                BtnHeadToHeadFanQuiz.IsVisible = false;
                BtnHeadToHeadSuperFanQuiz.IsVisible = false;
                lblHeadToHeadFanQuizCost.IsVisible = false;
                lblHeadToHeadSuperFanQuizCost.IsVisible = false;
                LblHeadToHeadInstruction.Text = "&lt;p&gt;Challenge other players and win Gold Sovereigns.&lt;/p&gt;&lt;br&gt;" +
                    "&lt;p&gt;Each player stakes Gold Sovereigns and answers the same 10 questions - most correct answers wins.&lt;/p&gt;&lt;br&gt;" +
                    "&lt;p&gt;The winner gets all Gold Sovereigns staked.&lt;/p&gt;&lt;br&gt;" +
                    "&lt;p&gt;Login or register to play&lt;/p&gt;";

                // When signed out, only tab B holds usable buttons, so it is forced into view.
                TabAContent.IsVisible = false;
                TabBContent.IsVisible = true;
                TabCContent.IsVisible = false;
                TabDContent.IsVisible = false;
                imgTabA.Source = "podium.png";
                imgTabB.Source = "xpselected.svg";
                imgTabC.Source = "category.svg";
                imgTabD.Source = "headtohead.svg";

                blnLoggedIn = false;
            }
        }

        /// <summary>
        /// Re-runs both connection checks whenever the network state changes while the page is
        /// visible.
        /// </summary>
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
            CheckAndSetConnectionDependentItems();
        }

        private void TbiProfile_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new EditProfilePage());
        }

        /// <summary>
        /// Refreshes the full-version status. Once consent has been answered, it asks for the
        /// product price only for players without the full version (intFullVersion 0).
        /// </summary>
        async void ShowAdsCheck()
        {
            intFullVersion = await objAdvert.WasItemPurchased("full_version");

            if (intAdChoice != -1)
            {
                if (intFullVersion == 0)
                {
                    ShowAds(true);
                }
                else
                {
                    ShowAds(false);
                }
            }
        }

        /// <summary>
        /// A price request is made only when show is true and the network is up; with false,
        /// nothing happens.
        /// </summary>
        private async void ShowAds(bool show)
        {
            if (show)
            {
                if (objNetConnection.CheckNetConnection())
                {
                    await objAdvert.GetProductPrice();
                }
            }
        }

        /// <summary>
        /// Online, every game and streak button becomes tappable and white; offline, they turn grey
        /// and InputTransparent so taps pass through them. The SuperFan buttons are painted white
        /// above, so CheckSuperFanButtonStatus has to follow to grey them again below the XP
        /// threshold.
        /// </summary>
        private void CheckAndSetConnectionDependentItems()
        {
            if (objNetConnection.CheckNetConnection())
            {
                btnFanQuiz.InputTransparent = false;
                btnFanQuiz.BackgroundColor = Colors.White;
                btnSuperFanQuiz.InputTransparent = false;
                btnSuperFanQuiz.BackgroundColor = Colors.White;
                BtnFanQuizLeague.InputTransparent = false;
                BtnFanQuizLeague.BackgroundColor = Colors.White;
                BtnSuperFanQuizLeague.InputTransparent = false;
                BtnSuperFanQuizLeague.BackgroundColor = Colors.White;
                BtnCategoryQuiz.InputTransparent = false;
                BtnCategoryQuiz.BackgroundColor = Colors.White;
                BtnHeadToHeadFanQuiz.InputTransparent = false;
                BtnHeadToHeadFanQuiz.BackgroundColor = Colors.White;
                BtnHeadToHeadSuperFanQuiz.InputTransparent = false;
                BtnHeadToHeadSuperFanQuiz.BackgroundColor = Colors.White;
                BtnBuyStreakFreeze.InputTransparent = false;
                BtnBuyStreakFreeze.BackgroundColor = Colors.White;
                BtnUseStreakFreeze.InputTransparent = false;
                BtnUseStreakFreeze.BackgroundColor = Colors.White;
                EnableWatchAdButton(true);
                CheckSuperFanButtonStatus();
            }
            else
            {
                btnFanQuiz.InputTransparent = true;
                btnFanQuiz.BackgroundColor = Colors.Gray;
                btnSuperFanQuiz.InputTransparent = true;
                btnSuperFanQuiz.BackgroundColor = Colors.Gray;
                BtnFanQuizLeague.InputTransparent = true;
                BtnFanQuizLeague.BackgroundColor = Colors.Gray;
                BtnSuperFanQuizLeague.InputTransparent = true;
                BtnSuperFanQuizLeague.BackgroundColor = Colors.Gray;
                BtnCategoryQuiz.InputTransparent = true;
                BtnCategoryQuiz.BackgroundColor = Colors.Gray;
                BtnHeadToHeadFanQuiz.InputTransparent = true;
                BtnHeadToHeadFanQuiz.BackgroundColor = Colors.Gray;
                BtnHeadToHeadSuperFanQuiz.InputTransparent = true;
                BtnHeadToHeadSuperFanQuiz.BackgroundColor = Colors.Gray;
                BtnBuyStreakFreeze.InputTransparent = true;
                BtnBuyStreakFreeze.BackgroundColor = Colors.Gray;
                BtnUseStreakFreeze.InputTransparent = true;
                BtnUseStreakFreeze.BackgroundColor = Colors.Gray;
                EnableWatchAdButton(false);
            }
        }

        /// <summary>
        /// Online, it fades out the offline banner, refreshes the ad state and, for a signed-in
        /// account, reloads SessionID and re-checks purchases left Pending. Offline, it greys the
        /// game buttons and fades the banner in; the streak and watch-ad buttons are left to
        /// CheckAndSetConnectionDependentItems.
        /// </summary>
        public async void CheckConnection()
        {
            if (objNetConnection.CheckNetConnection())
            {
                if (intFullVersion == -1)
                {
                    intFullVersion = await objAdvert.WasItemPurchased("full_version");
                }

                // The fade is started but not awaited; the continuation only returns true.
                lblConnection.FadeTo(0, 250).ContinueWith(result =>
                {
                    return true;
                });

                ShowAdsCheck();
                // The SuperFan buttons stay tappable even when grey, so their click handlers can
                // explain the XP requirement.
                btnSuperFanQuiz.InputTransparent = false;
                BtnSuperFanQuizLeague.InputTransparent = false;
                BtnHeadToHeadSuperFanQuiz.InputTransparent = false;
                CheckSuperFanButtonStatus();

                using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                {
                    conn.CreateTable<UserAccount>();
                    var lstUsers = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");
                    if (lstUsers.Count() > 0)
                    {
                        objUser.SessionID = lstUsers[0].SessionID;
                        // Purchases are only re-checked for a signed-in account, since
                        // CheckPurchaseToken sends its SessionID to the server.
                        await CheckPendingPurchase();
                    }
                    else
                    {
                        objUser.SessionID = "0";
                    }
                }
            }
            else
            {
                btnFanQuiz.InputTransparent = true;
                btnFanQuiz.BackgroundColor = Colors.Gray;
                btnSuperFanQuiz.InputTransparent = true;
                btnSuperFanQuiz.BackgroundColor = Colors.Gray;
                BtnFanQuizLeague.InputTransparent = true;
                BtnFanQuizLeague.BackgroundColor = Colors.Gray;
                BtnSuperFanQuizLeague.InputTransparent = true;
                BtnSuperFanQuizLeague.BackgroundColor = Colors.Gray;
                BtnCategoryQuiz.InputTransparent = true;
                BtnCategoryQuiz.BackgroundColor = Colors.Gray;
                BtnHeadToHeadFanQuiz.InputTransparent = true;
                BtnHeadToHeadFanQuiz.BackgroundColor = Colors.Gray;
                BtnHeadToHeadSuperFanQuiz.InputTransparent = true;
                BtnHeadToHeadSuperFanQuiz.BackgroundColor = Colors.Gray;

                lblConnection.FadeTo(1, 250).ContinueWith(result =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Changes only colour, never InputTransparent: below 500 XP the SuperFan buttons look grey
        /// but still answer a tap with the unlock alert.
        /// </summary>
        private void CheckSuperFanButtonStatus()
        {
            if (objUser.XP < intUnlockSuperFanXP)
            {
                btnSuperFanQuiz.BackgroundColor = Colors.Gray;
                BtnSuperFanQuizLeague.BackgroundColor = Colors.Gray;
                BtnHeadToHeadSuperFanQuiz.BackgroundColor = Colors.Gray;
            }
            else
            {
                btnSuperFanQuiz.BackgroundColor = Colors.White;
                BtnSuperFanQuizLeague.BackgroundColor = Colors.White;
                BtnHeadToHeadSuperFanQuiz.BackgroundColor = Colors.White;
            }
        }

        /// <summary>
        /// Confirms one stored purchase token with the server. Status "1" marks the Purchase row
        /// Purchased, consumes the store's consumable purchases so the product can be bought again,
        /// and sets the freeze count the server reports. Status "5" or "6" marks the row Cancelled.
        /// Any other reply, or any exception, leaves the row Pending, so CheckPendingPurchase tries
        /// it again on a later run.
        /// </summary>
        async Task CheckPurchaseToken(string strToken, string strProductID, string strSessionID)
        {
            try
            {
                // Product, token and session identify the purchase; the reply begins with a status
                // field.
                var strURL = strWebsite + "verify-item-purchased.php?product=" + strProductID + "&token=" + strToken + "&user=" + strSessionID;
                var strServerResponse = await client.GetStringAsync(strURL);

                if (strServerResponse != "")
                {
                    char[] strCommaSeparator = { ',' };

                    var strStatus = strServerResponse.Split(strCommaSeparator).ToList();
                    if (strStatus[0] == "0")
                    {
                        await DisplayAlert("Error", strStatus[1], "OK");
                        return;
                    }
                    else if (strStatus[0] == "1")
                    {
                        using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                        {
                            conn.CreateTable<Purchase>();
                            conn.Query<Purchase>("update Purchase set PurchaseState='Purchased' where TransactionID=?", strToken);
                        }

                        // This runs inside CheckPendingPurchase's ConnectAsync and DisconnectAsync
                        // pair, so the billing service is connected here.
                        var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchaseConsumable);

                        foreach (var purchase in purchases)
                        {
                            // consume the purchase - allows purchase again
                            await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.TransactionIdentifier);

                            // The second reply field is the account's total freeze count, not an
                            // increment, and every loop pass writes the same total. For example, a
                            // reply "1,4" leaves StreakFreezeRemaining at 4 however many purchases
                            // are consumed.
                            var strStreakFreezes = strStatus[1];

                            objUser.StreakFreezeRemaining = Convert.ToInt32(strStreakFreezes);

                            using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                            {
                                conn.CreateTable<UserAccount>();
                                conn.Query<UserAccount>("update UserAccount set StreakFreezeRemaining = ? where Id=1", objUser.StreakFreezeRemaining);
                            }
                        }

                        await DisplayAlert("Purchase Complete", "Your streak freeze has been credited to your account", "OK");

                        LblStreakFreezes.Text = "Streak Freezes: " + objUser.StreakFreezeRemaining;

                        return;
                    }
                    else if (strStatus[0] == "5" || strStatus[0] == "6")
                    {
                        // Statuses 5 and 6 both close the purchase as Cancelled, so it is no
                        // longer selected as Pending.
                        using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                        {
                            conn.CreateTable<Purchase>();
                            conn.Query<Purchase>("update Purchase set PurchaseState='Cancelled' where TransactionID=?", strToken);
                        }

                        await DisplayAlert("Purchase Cancelled", "There has been no reply from Google Play for 3 days, so we are cancelling your purchase, please try again", "OK");
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (WebException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Enables or disables the watch-ad buttons together with both practice quiz buttons, so a
        /// practice quiz cannot start while an ad request is in flight. Enabling paints the
        /// SuperFan button white regardless of XP, so callers that enable follow up with
        /// CheckSuperFanButtonStatus.
        /// </summary>
        void EnableWatchAdButton(bool enabled)
        {
            if (enabled)
            {
                blnWatchAdClicked = false;
                BtnWatchAd.InputTransparent = false;
                BtnWatchAd.BackgroundColor = Colors.White;
                BtnWatchAdFooter.InputTransparent = false;
                BtnWatchAdFooter.BackgroundColor = Colors.White;
                btnFanQuiz.InputTransparent = false;
                btnFanQuiz.BackgroundColor = Colors.White;
                btnSuperFanQuiz.InputTransparent = false;
                btnSuperFanQuiz.BackgroundColor = Colors.White;
            }
            else
            {
                blnWatchAdClicked = true;
                BtnWatchAd.InputTransparent = true;
                BtnWatchAd.BackgroundColor = Colors.Gray;
                BtnWatchAdFooter.InputTransparent = true;
                BtnWatchAdFooter.BackgroundColor = Colors.Gray;
                btnFanQuiz.InputTransparent = true;
                btnFanQuiz.BackgroundColor = Colors.Gray;
                btnSuperFanQuiz.InputTransparent = true;
                btnSuperFanQuiz.BackgroundColor = Colors.Gray;
            }
        }

        private void TbiShop_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new PurchaseStreakFreezePage());
        }

        private async void TbiHiScores_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ScoresPage());
        }

        private void TbiTwitter_Clicked(object sender, EventArgs e)
        {
            Launcher.OpenAsync("https://twitter.com/example_account");
        }

        private void TbiHelp_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new HelpPage());
        }

        /// <summary>
        /// The toolbar text doubles as the login state: "Login/Register" opens the login pages, and
        /// any other text logs out.
        /// </summary>
        private void TbiLogin_Clicked(object sender, EventArgs e)
        {
            if (TbiLogin.Text == "Login/Register")
            {
                Navigation.PushAsync(new TabbedLoginRegisterPage());
            }
            else
            {
                // Accounts saved without Remember are deleted outright. Remembered ones keep the
                // row, and with it the stored email, with every game value reset and LoggedIn set
                // to 0.
                var blnNotRemembered = false;
                using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                {
                    conn.CreateTable<UserAccount>();
                    var lstUsers = conn.Query<UserAccount>("select * from UserAccount where Id=1 AND Remember=0");
                    if (lstUsers.Count() > 0)
                    {
                        blnNotRemembered = true;
                    }
                }

                using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                {
                    conn.CreateTable<UserAccount>();

                    if (blnNotRemembered)
                    {
                        conn.Query<UserAccount>("delete from UserAccount where Id=1");
                    }
                    else
                    {
                        conn.Query<UserAccount>("update UserAccount set LoggedIn = 0, SessionID = '0', XP = 0, Streak = 0, StreakExpiryDateTime = '', StreakFreezeRemaining = 0, Coins = 0, PrizeTokens = 0, StreakExpiryDateTime = '', DateStreakExpiredMessageShown = '', LeagueEntryExpiryDateTime = '', Ingots = 0 where Id=1");
                    }

                    // Local purchase records are dropped with the session; the next CreateTable
                    // call recreates the Purchase table empty.
                    conn.DropTable<Purchase>();
                }

                // The in-memory account is reset to match the row, so the gates and labels stop
                // using the old values straight away.
                objUser.XP = 0;
                objUser.Streak = 0;
                objUser.StreakExpiryDateTime = "";
                objUser.StreakFreezeRemaining = 0;
                objUser.LoggedIn = 0;
                objUser.SessionID = "0";
                objUser.LeagueEntryExpiryDateTime = "";
                objUser.Coins = 0;
                objUser.PrizeTokens = 0;
                objUser.Ingots = 0;

                ShowLoggedInMenu(false);

                CheckSuperFanButtonStatus();
            }
        }

        private async void BtnViewPrizes_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new PrizesPage());
        }

        /// <summary>
        /// A logged-out player watches a practice ad first, and the ad handlers open the quiz. A
        /// logged-in player goes straight in. Both quiz buttons stay disabled until WatchAd
        /// returns, which includes its one-second delay.
        /// </summary>
        private async void btnFanQuiz_Clicked(object sender, EventArgs e)
        {
            blnFanQuizButtonClicked = true;
            btnFanQuiz.IsEnabled = false;
            btnSuperFanQuiz.IsEnabled = false;

            if (objUser.LoggedIn != 1)
            {
                // WatchAd only starts the ad load and returns before the ad is shown, so the flag
                // set above is what later opens the quiz.
                await WatchAd();
            }
            else
            {
                // No ad follows, so nothing else would clear the flag.
                blnFanQuizButtonClicked = false;
                await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false));
            }

            btnFanQuiz.IsEnabled = true;
            btnSuperFanQuiz.IsEnabled = true;
            CheckSuperFanButtonStatus();
        }

        private async void btnSuperFanQuiz_Clicked(object sender, EventArgs e)
        {
            // The same 500 XP gate as CheckSuperFanButtonStatus.
            if (objUser.XP < intUnlockSuperFanXP)
            {
                await DisplayAlert("Unlock SuperFan Quiz At " + intUnlockSuperFanXP + " XP", "Score over " + intUnlockSuperFanXP + " XP to access the SuperFan Quiz. ", "OK");
            }
            else
            {
                // Both buttons are disabled around the push, so a double tap cannot open two
                // quizzes.
                btnFanQuiz.IsEnabled = false;
                btnSuperFanQuiz.IsEnabled = false;
                await Navigation.PushAsync(new QuizPage(2, 0, 0, false, false));
                btnFanQuiz.IsEnabled = true;
                btnSuperFanQuiz.IsEnabled = true;
            }
        }

        private void BtnBuyStreakFreeze_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new PurchaseStreakFreezePage());
        }

        private async void BtnUseStreakFreeze_Clicked(object sender, EventArgs e)
        {
            await UseStreakFreeze(objUser.SessionID);
        }

        /// <summary>
        /// Asks the server to swap 25 coins for one streak freeze. The reply's second field is the
        /// new coin total, which replaces the local count, while the freeze count is raised locally
        /// by one. For example, 30 coins and 2 freezes with a reply "1,5" become 5 coins and 3
        /// freezes.
        /// </summary>
        private async void BtnExchangeCoins_Clicked(object sender, EventArgs e)
        {
            try
            {
                string strURL = strWebsite + "exchange-coins.php?session=" + objUser.SessionID;
                var strResponseMessage = await client.GetStringAsync(strURL);

                if (strResponseMessage != "")
                {
                    char[] strCommaSeparator = { ',' };

                    var strStatus = strResponseMessage.Split(strCommaSeparator).ToList();
                    if (strStatus[0] == "0")
                    {
                        await DisplayAlert("Error", strStatus[1], "OK");
                    }
                    else
                    {
                        // Local values and the row are updated only for a signed-in account.
                        if (objUser.LoggedIn == 1)
                        {
                            objUser.Coins = Convert.ToInt64(strStatus[1]);
                            objUser.StreakFreezeRemaining = objUser.StreakFreezeRemaining + 1;
                            using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                            {
                                conn.CreateTable<UserAccount>();
                                conn.Query<UserAccount>("update UserAccount set Coins=" + objUser.Coins + ", StreakFreezeRemaining=" + objUser.StreakFreezeRemaining + " where Id=1;");
                            }

                            ShowLoggedInMenu(true);
                            await DisplayAlert("Streak Freeze Added", "You have exchanged 25 gold sovereigns for 1 streak freeze. ", "OK");
                        }
                        else
                        {
                            await DisplayAlert("Error", "You need to be logged in to exchange gold sovereigns. ", "OK");
                        }
                    }
                }
            }
            catch (IOException)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (WebException)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (Exception)
            {
                await DisplayAlert("Error", "There was an unknown error.", "OK");
            }
        }

        /// <summary>
        /// Not awaited: the click returns at once and WatchAd reports its own errors.
        /// </summary>
        private void BtnWatchAd_Clicked(object sender, EventArgs e)
        {
            WatchAd();
        }

        /// <summary>
        /// Starts a rewarded ad. The timeout and the disabled buttons come first, so they cover the
        /// network call too. When no load is requested, as after a refused reply or an empty key,
        /// the buttons stay disabled until the five-second timeout re-enables them.
        /// </summary>
        async Task WatchAd()
        {
            StartAdTimeout();
            EnableWatchAdButton(false);

            try
            {
                if (objUser.LoggedIn == 1)
                {
                    // A signed-in player gets a reward key from the server before the ad is
                    // requested.
                    var strURL = strWebsite + "get-reward-key.php?session=" + objUser.SessionID + "";
                    var strResponseMessage = await client.GetStringAsync(strURL);

                    if (strResponseMessage != "")
                    {
                        char[] strCommaSeparator = { ',' };
                        var strStatus = strResponseMessage.Split(strCommaSeparator).ToList();
                        if (strStatus[0] == "0")
                        {
                            await DisplayAlert("Error", strStatus[1], "OK");
                        }
                        else
                        {
                            strRewardKey = strStatus[1];

                            if (strRewardKey.Length > 0)
                            {
                                // The session and the key travel with the ad request as UserId and
                                // CustomData.
                                var options = new MTRewardedAdOptions { UserId = objUser.SessionID, CustomData = strRewardKey };
                                CrossMauiMTAdmob.Current.LoadRewarded(strRewardedAdID, options);
                            }
                            else
                            {
                                await DisplayAlert("Error", "Reward key missing", "OK");
                            }
                        }
                    }
                }
                else
                {
                    // A logged-out player loads a practice ad with no options; the "practise" key
                    // stops the reward handler from making a claim.
                    strRewardKey = "practise";
                    CrossMauiMTAdmob.Current.LoadRewarded(strRewardedAdID, null);
                }
            }
            catch (IOException)
            {
                // Exception paths give the buttons back at once instead of waiting for the
                // timeout.
                EnableWatchAdButton(true);
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (WebException)
            {
                EnableWatchAdButton(true);
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (Exception)
            {
                EnableWatchAdButton(true);
                await DisplayAlert("Error", "There was an unknown error.", "OK");
            }

            // Keeps awaiting callers, such as the Fan Quiz button, disabled for one more second
            // after the request.
            await Task.Delay(1000);
        }

        /// <summary>
        /// Spends one streak freeze on the server. The button is greyed while the request runs and
        /// restored after status "0", status "1", an empty reply, an exception or a missing
        /// connection.
        /// </summary>
        async Task UseStreakFreeze(string strSessionID)
        {
            if (objNetConnection.CheckNetConnection())
            {
                try
                {
                    BtnUseStreakFreeze.InputTransparent = true;
                    BtnUseStreakFreeze.BackgroundColor = Colors.Gray;

                    var strURL = strWebsite + "use-streak-freeze.php?" +
                    "&user=" + strSessionID;

                    var strResponseMessage = await client.GetStringAsync(strURL);

                    if (strResponseMessage != "")
                    {
                        char[] strCommaSeparator = { ',' };
                        // A success reply has four fields: status 1, freezes left, new streak
                        // expiry and streak. For "1,2,<expiry>,12" the account ends with 2 freezes
                        // and a 12-day streak, and the expiry is converted by
                        // objUser.ConvertStreakExpiry before it is stored.
                        var strStatus = strResponseMessage.Split(strCommaSeparator).ToList();
                        if (strStatus[0] == "0")
                        {
                            await DisplayAlert("Error", strStatus[1], "OK");
                            BtnUseStreakFreeze.InputTransparent = false;
                            BtnUseStreakFreeze.BackgroundColor = Colors.White;
                        }
                        else if (strStatus[0] == "1")
                        {
                            var strStreakFreezeRemaining = strStatus[1];
                            var strStreakExpiry = strStatus[2];
                            var strStreak = strStatus[3];
                            objUser.StreakFreezeRemaining = Convert.ToInt32(strStreakFreezeRemaining);
                            objUser.StreakExpiryDateTime = objUser.ConvertStreakExpiry(strStreakExpiry);
                            objUser.Streak = Convert.ToInt64(strStreak);
                            using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                            {
                                conn.CreateTable<UserAccount>();
                                // The parameters bind in order to the three ? markers.
                                conn.Query<UserAccount>("update UserAccount set StreakFreezeRemaining=?, StreakExpiryDateTime=?, Streak=? where Id=1;", objUser.StreakFreezeRemaining, objUser.StreakExpiryDateTime, objUser.Streak);
                            }

                            BtnUseStreakFreeze.InputTransparent = false;
                            BtnUseStreakFreeze.BackgroundColor = Colors.White;

                            // The menu is redrawn only for a signed-in account.
                            if (objUser.LoggedIn == 1)
                            {
                                ShowLoggedInMenu(true);
                            }
                        }
                    }
                    else
                    {
                        await DisplayAlert("Error", "No response from server, please try again. ", "OK");
                        BtnUseStreakFreeze.InputTransparent = false;
                        BtnUseStreakFreeze.BackgroundColor = Colors.White;
                    }
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "No response from server, please try again. ", "OK");
                    BtnUseStreakFreeze.InputTransparent = false;
                    BtnUseStreakFreeze.BackgroundColor = Colors.White;
                }
            }
            else
            {
                await DisplayAlert("Error", "No Internet connection, please try again when you are connected. ", "OK");
                BtnUseStreakFreeze.InputTransparent = false;
                BtnUseStreakFreeze.BackgroundColor = Colors.White;
            }
        }

        /// <summary>
        /// Re-checks every purchase stored as Pending while connected to the billing service. It
        /// returns true when at least one pending purchase was found, whatever each check's
        /// outcome, and false when billing cannot connect, nothing is pending or an exception is
        /// thrown. The finally block disconnects on every path, including the early return.
        /// </summary>
        public async Task<bool> CheckPendingPurchase()
        {
            var billing = CrossInAppBilling.Current;

            var strProductID = "";
            var strTransactionID = "";

            try
            {
                var isConnected = await billing.ConnectAsync(true);
                if (!isConnected)
                {
                    return false;
                }
                else
                {
                    using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                    {
                        conn.CreateTable<Purchase>();
                        var lstPendingPurchases = conn.Query<Purchase>("select * from Purchase where PurchaseState='Pending'");
                        if (lstPendingPurchases.Count() > 0)
                        {
                            foreach (Purchase PendingPurchase in lstPendingPurchases)
                            {
                                strProductID = PendingPurchase.ProductID;
                                strTransactionID = PendingPurchase.TransactionID;
                                // Tokens are verified one at a time, and each call reports its own
                                // result to the player.
                                await CheckPurchaseToken(strTransactionID, strProductID, objUser.SessionID);
                            }

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch (InAppBillingPurchaseException)
            {
                return false;
            }
            catch (Exception ex)
            {
                _ = ex;
                return false;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }

        private void BtnViewLeague_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new ScoresPage());
        }

        private async void ImgDiamondsFooter_Tapped(object sender, TappedEventArgs e)
        {
            await Navigation.PushAsync(new PrizesPage());
        }

        /// <summary>
        /// Footer shortcuts like this one send a signed-in player to the matching page and offer a
        /// signed-out player a login prompt.
        /// </summary>
        private async void ImgStreakFooter_Tapped(object sender, TappedEventArgs e)
        {
            if (objUser.LoggedIn == 1)
            {
                await Navigation.PushAsync(new PurchaseStreakFreezePage());
            }
            else
            {
                var blnSendToLogin = await DisplayAlert("Daily Streak", "Build up streaks by playing each day. The greater your streak, the more XP you earn per question - the faster you can win prizes! You must be logged in to build up a streak. ", "Login", "Later");
                if (blnSendToLogin)
                {
                    await Navigation.PushAsync(new TabbedLoginRegisterPage());
                }
            }
        }

        /// <summary>
        /// Only a signed-in player can earn a coin from an ad, so a logged-out player gets the
        /// login prompt instead.
        /// </summary>
        private async void ImgCoinsFooter_Tapped(object sender, TappedEventArgs e)
        {
            if (objUser.LoggedIn == 1)
            {
                var blnGoogleAdsPopup = await DisplayAlert("Watch Ad?", "Would you like to watch an advert to earn 1 gold sovereign? ", "Watch Ad", "No Thanks");
                if (blnGoogleAdsPopup)
                {
                    WatchAd();
                }
            }
            else
            {
                var blnSendToLogin = await DisplayAlert("Gold Sovereigns", "Gold sovereigns can be exchanged for streak freezes or used to enter the James Bond Quiz League to win prizes. You can either win gold sovereigns in the quiz league or earn them by watching ads. You must be logged in to earn gold sovereigns. ", "Login", "Later");
                if (blnSendToLogin)
                {
                    await Navigation.PushAsync(new TabbedLoginRegisterPage());
                }
            }
        }

        private async void TbiCategory_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new QuizCategoryPage());
        }

        /// <summary>
        /// SuperFan league entry: the XP gate comes first, then a one-coin charge through
        /// ChargeCoin, and QuizPage opens with the returned token. With no coins, the player is
        /// offered an ad instead.
        /// </summary>
        private async void BtnSuperFanQuizLeague_Clicked(object sender, EventArgs e)
        {
            if (objUser.XP < intUnlockSuperFanXP)
            {
                await DisplayAlert("Unlock SuperFan Quiz League At " + intUnlockSuperFanXP + " XP", "Score over " + intUnlockSuperFanXP + " XP to access the SuperFan Quiz League. ", "OK");
            }
            else
            {
                BtnFanQuizLeague.IsEnabled = false;
                BtnSuperFanQuizLeague.IsEnabled = false;
                // Only the local count is checked here; ChargeCoin stores whatever total the
                // server returns.
                if (objUser.Coins > 0)
                {
                    var blnResponse = await ChargeCoin(1, 0);
                    if (blnResponse)
                    {
                        await Navigation.PushAsync(new QuizPage(2, 0, 1, false, false, strCoinToken));
                    }
                }
                else
                {
                    var blnGoogleAdsPopup = await DisplayAlert("Watch Advert?", "League entry costs 1 gold sovereign to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks");
                    if (blnGoogleAdsPopup)
                    {
                        WatchAd();
                    }
                }
                BtnFanQuizLeague.IsEnabled = true;
                BtnSuperFanQuizLeague.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fan league entry follows the same flow as the SuperFan league without the XP gate.
        /// QuizPage receives 1 as its third argument for league play, against 0 for practice and
        /// duels.
        /// </summary>
        private async void BtnFanQuizLeague_Clicked(object sender, EventArgs e)
        {
            BtnFanQuizLeague.IsEnabled = false;
            BtnSuperFanQuizLeague.IsEnabled = false;
            if (objUser.Coins > 0)
            {
                var blnResponse = await ChargeCoin(1, 0);
                if (blnResponse)
                {
                    await Navigation.PushAsync(new QuizPage(1, 0, 1, false, false, strCoinToken));
                }
            }
            else
            {
                var blnGoogleAdsPopup = await DisplayAlert("Watch Advert?", "League entry costs 1 gold sovereign to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks");
                if (blnGoogleAdsPopup)
                {
                    WatchAd();
                }
            }
            BtnFanQuizLeague.IsEnabled = true;
            BtnSuperFanQuizLeague.IsEnabled = true;
        }

        /// <summary>
        /// Charges coins on the server and records the result. A success reply is
        /// "status,newCoins,token": Coins becomes the server figure, and the token is kept in
        /// strCoinToken for the quiz. In this file, category is 0 for league entry and -1 for
        /// duels. It returns false on an empty reply, status "0" or any exception, and callers open
        /// the quiz only on true.
        /// </summary>
        private async Task<bool> ChargeCoin(int amount = 1, int category = 0)
        {
            try
            {
                string strURL = strWebsite + "charge-coin.php?session=" + objUser.SessionID + "&amount=" + amount + "&category=" + category;
                var strResponseMessage = await client.GetStringAsync(strURL);

                if (strResponseMessage != "")
                {
                    char[] strCommaSeparator = { ',' };

                    var strStatus = strResponseMessage.Split(strCommaSeparator).ToList();
                    if (strStatus[0] == "0")
                    {
                        await DisplayAlert("Error", strStatus[1], "OK");
                        return false;
                    }
                    else
                    {
                        objUser.Coins = Convert.ToInt64(strStatus[1]);
                        strCoinToken = strStatus[2];

                        using (SQLiteConnection conn = new SQLiteConnection(strDBCompletePath))
                        {
                            conn.CreateTable<UserAccount>();
                            // The whole account row is rewritten from objUser, so it matches
                            // memory after the new coin count.
                            conn.Query<UserAccount>("update UserAccount set XP = " + objUser.XP + ", Streak = " + objUser.Streak + ", StreakExpiryDateTime = ?, PrizeTokens = " + objUser.PrizeTokens + ", LeagueEntryExpiryDateTime = ?, Coins = " + objUser.Coins + ", Ingots = " + objUser.Ingots + " where Id=1", objUser.StreakExpiryDateTime, objUser.LeagueEntryExpiryDateTime);
                        }

                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (IOException)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
                return false;
            }
            catch (WebException)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
                return false;
            }
            catch (Exception)
            {
                await DisplayAlert("Error", "There was an unknown error.", "OK");
                return false;
            }
        }

        /// <summary>
        /// Footer tabs 1 to 3 form one group, and tabs A to D another. Each handler shows one
        /// panel, hides the rest of its group and sets the icons. ShowLoggedInMenu repeats these
        /// icon sets, so both places change together.
        /// </summary>
        private void OnTab1Tapped(object sender, EventArgs e)
        {
            Tab1Content.IsVisible = true;
            Tab2Content.IsVisible = false;
            Tab3Content.IsVisible = false;

            ImgTab1.Source = "diamondselected.svg";
            ImgTab2.Source = "coinsunselected.svg";
            ImgTab3.Source = "streakunselected.svg";
        }

        private void OnTab2Tapped(object sender, EventArgs e)
        {
            Tab1Content.IsVisible = false;
            Tab2Content.IsVisible = true;
            Tab3Content.IsVisible = false;

            ImgTab1.Source = "diamondunselected.svg";
            ImgTab2.Source = "coinsselected.svg";
            ImgTab3.Source = "streakunselected.svg";
        }

        private void OnTab3Tapped(object sender, EventArgs e)
        {
            Tab1Content.IsVisible = false;
            Tab2Content.IsVisible = false;
            Tab3Content.IsVisible = true;

            ImgTab1.Source = "diamondunselected.svg";
            ImgTab2.Source = "coinsunselected.svg";
            ImgTab3.Source = "streakselected.svg";
        }

        /// <summary>
        /// Tab A pairs with the league icon; tabs B, C and D follow the same pattern with their own
        /// icons.
        /// </summary>
        private void OnTabATapped(object sender, EventArgs e)
        {
            TabAContent.IsVisible = true;
            TabBContent.IsVisible = false;
            TabCContent.IsVisible = false;
            TabDContent.IsVisible = false;

            imgTabA.Source = "leagueselected.svg";
            imgTabB.Source = "xp.svg";
            imgTabC.Source = "category.svg";
            imgTabD.Source = "headtohead.svg";
        }

        private void OnTabBTapped(object sender, EventArgs e)
        {
            TabAContent.IsVisible = false;
            TabBContent.IsVisible = true;
            TabCContent.IsVisible = false;
            TabDContent.IsVisible = false;

            imgTabA.Source = "podium.png";
            imgTabB.Source = "xpselected.svg";
            imgTabC.Source = "category.svg";
            imgTabD.Source = "headtohead.svg";
        }

        private void OnTabCTapped(object sender, EventArgs e)
        {
            TabAContent.IsVisible = false;
            TabBContent.IsVisible = false;
            TabCContent.IsVisible = true;
            TabDContent.IsVisible = false;

            imgTabA.Source = "podium.png";
            imgTabB.Source = "xp.svg";
            imgTabC.Source = "categoryselected.svg";
            imgTabD.Source = "headtohead.svg";
        }

        private void OnTabDTapped(object sender, TappedEventArgs e)
        {
            TabAContent.IsVisible = false;
            TabBContent.IsVisible = false;
            TabCContent.IsVisible = false;
            TabDContent.IsVisible = true;

            imgTabA.Source = "podium.png";
            imgTabB.Source = "xp.svg";
            imgTabC.Source = "category.svg";
            imgTabD.Source = "headtoheadselected.svg";
        }

        /// <summary>
        /// The button is hidden when signed out, and this check also ignores a tap from a
        /// logged-out account.
        /// </summary>
        private async void BtnCategoryQuiz_Clicked(object sender, EventArgs e)
        {
            if (objUser.LoggedIn == 1)
            {
                await Navigation.PushAsync(new QuizCategoryPage());
            }
        }

        private async void ImgStreakFreezeFooter_Tapped(object sender, TappedEventArgs e)
        {
            if (objUser.LoggedIn == 1)
            {
                await Navigation.PushAsync(new PurchaseStreakFreezePage());
            }
            else
            {
                var blnSendToLogin = await DisplayAlert("Streak Freezes", "Swap gold sovereigns for streak freezes or buy from the shop page to maintain your streak and increased XP. You must be logged in to purchase streak freezes. ", "Login", "Later");
                if (blnSendToLogin)
                {
                    await Navigation.PushAsync(new TabbedLoginRegisterPage());
                }
            }
        }

        /// <summary>
        /// Fan duel: one coin is charged with category -1, then QuizPage opens with true as its
        /// fifth argument.
        /// </summary>
        private async void BtnHeadToHeadFanQuiz_Clicked(object sender, EventArgs e)
        {
            BtnHeadToHeadFanQuiz.IsEnabled = false;
            BtnHeadToHeadSuperFanQuiz.IsEnabled = false;

            if (objUser.Coins > 0)
            {
                var blnResponse = await ChargeCoin(1, -1);
                if (blnResponse)
                {
                    await Navigation.PushAsync(new QuizPage(1, 0, 0, false, true, strCoinToken));
                }
            }
            else
            {
                var blnGoogleAdsPopup = await DisplayAlert("Watch Advert?", "Head-to-head Fan challenge costs 1 gold sovereign to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks");
                if (blnGoogleAdsPopup)
                {
                    WatchAd();
                }
            }

            BtnHeadToHeadFanQuiz.IsEnabled = true;
            BtnHeadToHeadSuperFanQuiz.IsEnabled = true;
        }

        private async void BtnHeadToHeadSuperFanQuiz_Clicked(object sender, EventArgs e)
        {
            if (objUser.XP < intUnlockSuperFanXP)
            {
                await DisplayAlert("Unlock SuperFan Quiz Duel At " + intUnlockSuperFanXP + " XP", "Score over " + intUnlockSuperFanXP + " XP to access the SuperFan Quiz Duel. ", "OK");
            }
            else
            {
                BtnHeadToHeadFanQuiz.IsEnabled = false;
                BtnHeadToHeadSuperFanQuiz.IsEnabled = false;

                // The SuperFan duel costs 2 coins, so at least 2 are needed; with 1 coin, the
                // player is offered an ad instead.
                if (objUser.Coins > 1)
                {
                    var blnResponse = await ChargeCoin(2, -1);
                    if (blnResponse)
                    {
                        await Navigation.PushAsync(new QuizPage(2, 0, 0, false, true, strCoinToken));
                    }
                }
                else
                {
                    var blnGoogleAdsPopup = await DisplayAlert("Watch Advert?", "Head-to-head SuperFan challenge costs 2 gold sovereigns to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks");
                    if (blnGoogleAdsPopup)
                    {
                        WatchAd();
                    }
                }

                BtnHeadToHeadFanQuiz.IsEnabled = true;
                BtnHeadToHeadSuperFanQuiz.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the result of a finished duel when the server has one. The reply is
        /// "1,&lt;payload&gt;", and a payload of "0" means nothing to report; only the text up to
        /// the next comma is read as the payload. Failures are swallowed, so this check, which runs
        /// on page appearance, never interrupts the menu.
        /// </summary>
        async Task CheckHeadToHeadScores()
        {
            try
            {
                var strURL = strWebsite + "check-head-to-head-games.php?session=" + objUser.SessionID;
                var strResponseMessage = await client.GetStringAsync(strURL);

                char[] strCommaSeparator = { ',' };

                if (strResponseMessage != "")
                {
                    var strStatus = strResponseMessage.Split(strCommaSeparator).ToList();
                    if (strStatus[0] == "1")
                    {
                        var strResult = "";
                        var strResponse = "";

                        strResponse = strStatus[1];

                        if (strResponse != "0")
                        {
                            string[] strFieldSeparator = { "<field>" };
                            // The payload splits on "<field>" into type, winner, opponent,
                            // opponent score and user score; only type "2" builds a message.
                            var strUserDetailsElement = strResponse.Split(strFieldSeparator, StringSplitOptions.None).ToList();
                            if (strUserDetailsElement[0] == "2")
                            {
                                var strWinner = strUserDetailsElement[1];
                                var strOpponent = strUserDetailsElement[2];
                                var strOpponentScore = strUserDetailsElement[3];
                                var strUserScore = strUserDetailsElement[4];
                                // Winner "2" means the opponent won, "1" the player, and anything
                                // else a draw. For "2<field>1<field>Rival<field>4<field>7" the
                                // message is "You won against Rival 4 - 7".
                                if (strWinner == "2")
                                {
                                    strResult = strOpponent + " won against you " + strUserScore + " - " + strOpponentScore + "\n\n";
                                }
                                else if (strWinner == "1")
                                {
                                    strResult = "You won against " + strOpponent + " " + strOpponentScore + " - " + strUserScore + "\n\n";
                                }
                                else
                                {
                                    strResult = "It was a draw between you and " + strOpponent + " " + strOpponentScore + " - " + strUserScore + "\n\n";
                                }
                            }

                            await DisplayAlert("Duel Results", strResult, "OK");
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (WebException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ingots open the prizes page for a signed-in player.
        /// </summary>
        private async void ImgIngotFooter_Tapped(object sender, TappedEventArgs e)
        {
            if (objUser.LoggedIn == 1)
            {
                await Navigation.PushAsync(new PrizesPage());
            }
            else
            {
                var blnSendToLogin = await DisplayAlert("Gold Bullion", "Earn gold bullion by playing in the quiz league. Swap gold bullion for diamonds you can use towards prizes. You must be logged in to earn gold bullion. ", "Login", "Later");
                if (blnSendToLogin)
                {
                    await Navigation.PushAsync(new TabbedLoginRegisterPage());
                }
            }
        }

        /// <summary>
        /// Same as the main watch-ad button, and likewise not awaited.
        /// </summary>
        private void BtnWatchAdFooter_Clicked(object sender, EventArgs e)
        {
            WatchAd();
        }
    }
}
