/*
 * Shows the result of a finished quiz and offers the next game to play. The constructor stores the
 * quiz's score, difficulty, answers and mode values and, for a logged-in user, starts a score
 * submission; the server's comma-separated reply updates the shared MainPage.objUser, the local
 * SQLite UserAccount row and two scheduled local notifications. OnAppearing subscribes to
 * connectivity and interstitial events, picks one of four tabs from the quiz mode and runs
 * CheckConnection, which sets the login-dependent layout, button states and banner ad. League and
 * head-to-head buttons first call ChargeCoin for a coin token handed to the next QuizPage, while
 * the watch-ad path loads a rewarded ad and locks the quiz buttons until RefreshUIAfterAdCall or a
 * 5-second timer unlocks them.
 */
using Plugin.LocalNotification;
using System.Timers;

namespace JamesBondFanQuiz;


public partial class FinalScorePage : ContentPage
{

    /// <summary>
    /// Quiz values are kept as strings because they go straight into the submission query string.
    /// strLeagueEntry is "1" for a league quiz, and a non-empty strChallengeKey marks a
    /// head-to-head quiz; OnAppearing chooses the visible tab from these.
    /// </summary>
    string strScore = "", strDifficulty = "", strChallengeKey = "", strLeagueEntry = "0";
    /// <summary>
    /// XP earned in this quiz. SubmitScore adds it to the user's XP before the server reply is
    /// applied, so it can tell when the server awarded extra XP.
    /// </summary>
    int intLocalXP;
    /// <summary>
    /// blnCompleted means the category was already completed before this quiz, so no category
    /// message is built. blnScoreSubmitted turns true after a successful submission, and from then
    /// on CheckConnection stops redoing the login layout. blnWatchAdClicked follows the lock state
    /// set by EnableWatchAdButton.
    /// </summary>
    bool blnCompleted, blnRewardedInterstitialLoaded = false, blnScoreSubmitted = false, blnCheckConnectionRunning = false, blnWatchAdClicked = false, blnFanQuizButtonClicked = false;
    string strUserAnswers = "";
    /// <summary>
    /// Greater than zero for a category quiz, 0 for any other quiz; it decides the starting tab and
    /// the category message.
    /// </summary>
    int intCategoryPK = 0;
    /// <summary>
    /// One client is shared by SubmitScore, ChargeCoin and WatchAd for every request this page
    /// makes.
    /// </summary>
    System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
    /// <summary>
    /// Starts as the token passed in and is replaced by each successful ChargeCoin, which then
    /// hands it to the next QuizPage.
    /// </summary>
    string strCoinToken = "";
    /// <summary>
    /// Null whenever no ad timeout is pending; StartAdTimeout and StopAdTimeout are the only code
    /// that sets it.
    /// </summary>
    private System.Timers.Timer? adTimer;


    /// <summary>
    /// The optional parameters default to a plain quiz: no category, no league entry, no challenge
    /// and no coin token. The submission started at the end is not awaited, so the page can appear
    /// and run OnAppearing while the request is still in flight.
    /// </summary>
    public FinalScorePage(int score, int intDifficulty, int intXP, string strAnswers, int intCategory = 0, string leagueEntry = "0", bool categoryCompleted = false, string challengeKey = "", string coinToken = "")
    {
        InitializeComponent();

        // The same string feeds the score label, the submission query and the share text.
        strScore = score.ToString();

        LblScore.Text = strScore;

        intLocalXP = intXP;
        LblXPTotal.Text = "XP earned: " + intLocalXP.ToString();
        strDifficulty = intDifficulty.ToString();
        strUserAnswers = strAnswers;

        intCategoryPK = intCategory;

        blnCompleted = categoryCompleted;

        strLeagueEntry = leagueEntry;

        strChallengeKey = challengeKey;

        strCoinToken = coinToken;

        AutomaticScoreSubmission();
    }

    /// <summary>
    /// Public so code outside this page can refresh it. It cancels the pending timeout first so the
    /// timer cannot fire afterwards, then shows the coin balance currently held in MainPage.objUser
    /// and unlocks the three buttons that WatchAd locked.
    /// </summary>
    public async void RefreshUIAfterAdCall()
    {
        StopAdTimeout();
        LblCoins.Text = "Gold Sovereigns: " + MainPage.objUser.Coins.ToString();
        EnableWatchAdButton(true); // Re-enable button after ad dismissed
    }

    /// <summary>
    /// Any earlier timer is stopped first, so at most one timeout is ever pending.
    /// </summary>
    private void StartAdTimeout()
    {
        StopAdTimeout();
        // Start a timer that will trigger after 5 seconds
        adTimer = new System.Timers.Timer(5000);
        adTimer.Elapsed += OnAdTimeout;
        // With AutoReset off the timer fires a single time, 5000 ms after Start, instead of every
        // 5 seconds.
        adTimer.AutoReset = false;
        adTimer.Start();
    }

    /// <summary>
    /// Can be called any number of times: once adTimer is null, further calls do nothing. The
    /// handler is unhooked before Dispose so the disposed timer keeps no reference to the page.
    /// </summary>
    private void StopAdTimeout()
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
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this handler does no UI work
    /// itself. It unlocks the buttons WatchAd locked once 5 seconds pass without StopAdTimeout
    /// having been called first.
    /// </summary>
    private void OnAdTimeout(object? sender, ElapsedEventArgs e)
    {
        // Use MainThread.BeginInvokeOnMainThread to safely update UI
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // If still disabled, enable it again
            EnableWatchAdButton(true);
            // Disposes the single-shot timer and clears the field, so a later StartAdTimeout
            // begins from a clean state.
            StopAdTimeout();
        });
    }


    /// <summary>
    /// async void lets the constructor start the submission. Guests (LoggedIn not 1) submit
    /// nothing, and their result stays on this device only.
    /// </summary>
    async void AutomaticScoreSubmission()
    {
        if (MainPage.objUser.LoggedIn == 1)
        {
            await SubmitScore();
        }
    }

    protected override void OnAppearing()
    {
        // These subscriptions are undone in OnDisappearing, so the handlers only run while this
        // page is on show.
        Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        Plugin.MauiMTAdmob.CrossMauiMTAdmob.Current.OnInterstitialLoaded += OnInterstitialLoaded;

        // The same flag guard is used by the connectivity handler and by SubmitScore;
        // CheckConnection is skipped while the flag says a run is in progress.
        if (!blnCheckConnectionRunning)
        {
            blnCheckConnectionRunning = true;
            CheckConnection();
            blnCheckConnectionRunning = false;
        }


        //Set the multiplier text on the xp buttons
        if (MainPage.objUser.Streak < 10)
        {
            // Streak bands set the multiplier labels: below 10 gives x1 Fan and x2 SuperFan, 10 to
            // 29 gives x2 and x3, and 30 or more gives x3 and x4. A streak of 15, for example,
            // shows x2 and x3. SuperFan is always one step above Fan, and the league labels repeat
            // the same values.
            lblFanQuizXP.Text = "x1 XP";
            lblSuperFanQuizXP.Text = "x2 XP";
            LblFanQuizLeagueXP.Text = "x1 XP";
            LblSuperFanQuizLeagueXP.Text = "x2 XP";
        }
        else if (MainPage.objUser.Streak < 30)
        {
            lblFanQuizXP.Text = "x2 XP";
            lblSuperFanQuizXP.Text = "x3 XP";
            LblFanQuizLeagueXP.Text = "x2 XP";
            LblSuperFanQuizLeagueXP.Text = "x3 XP";
        }
        else
        {
            lblFanQuizXP.Text = "x3 XP";
            lblSuperFanQuizXP.Text = "x4 XP";
            LblFanQuizLeagueXP.Text = "x3 XP";
            LblSuperFanQuizLeagueXP.Text = "x4 XP";
        }

        // Order of precedence: category beats league, and league beats challenge. A category quiz
        // sent with league "1" still opens tab C. Only a quiz with none of the three opens the XP
        // tab B.
        if (intCategoryPK > 0) //If it's a category quiz - show category tab contents
        {
            TabAContent.IsVisible = false;
            TabBContent.IsVisible = false;
            TabCContent.IsVisible = true;
            TabDContent.IsVisible = false;
        }
        else
        {
            if (strLeagueEntry == "1") //If it's a league quiz - show league quiz tab contents
            {
                TabAContent.IsVisible = true;
                TabBContent.IsVisible = false;
                TabCContent.IsVisible = false;
                TabDContent.IsVisible = false;
            }
            else if (strChallengeKey != "") //If it's a challenge quiz - show challenge quiz tab contents
            {
                TabAContent.IsVisible = false;
                TabBContent.IsVisible = false;
                TabCContent.IsVisible = false;
                TabDContent.IsVisible = true;
            }
            else
            {
                //It's not a league quiz or a category quiz, set the result tab active
                TabAContent.IsVisible = false;
                TabBContent.IsVisible = true;
                TabCContent.IsVisible = false;
                TabDContent.IsVisible = false;
            }
        }



        // Sets the tab icons to match whichever content is visible; the pairs are the same as in
        // the OnTab*Tapped handlers. The unselected league icon is podium.png, not
        // leagueselected.svg.
        if (TabAContent.IsVisible == true)
        {
            imgTabA.Source = "leagueselected.svg";
            imgTabB.Source = "xp.svg";
            imgTabC.Source = "category.svg";
            imgTabD.Source = "headtohead.svg";
        }
        if (TabBContent.IsVisible == true)
        {
            imgTabA.Source = "podium.png";
            imgTabB.Source = "xpselected.svg";
            imgTabC.Source = "category.svg";
            imgTabD.Source = "headtohead.svg";
        }
        if (TabCContent.IsVisible == true)

        {
            imgTabA.Source = "podium.png";
            imgTabB.Source = "xp.svg";
            imgTabC.Source = "categoryselected.svg";
            imgTabD.Source = "headtohead.svg";
        }
        if (TabDContent.IsVisible == true)
        {
            imgTabA.Source = "podium.png";
            imgTabB.Source = "xp.svg";
            imgTabC.Source = "category.svg";
            imgTabD.Source = "headtoheadselected.svg";
        }

    }

    protected override void OnDisappearing()
    {
        // Unhooking here stops a hidden page from re-checking the connection or showing
        // interstitials meant for the page now on show.
        base.OnDisappearing();

        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        Plugin.MauiMTAdmob.CrossMauiMTAdmob.Current.OnInterstitialLoaded -= OnInterstitialLoaded;
    }

    /// <summary>
    /// Only the page on show answers a loaded interstitial, so it is shown once.
    /// </summary>
    private void OnInterstitialLoaded(object? sender, EventArgs args)
    {
        Plugin.MauiMTAdmob.CrossMauiMTAdmob.Current.ShowInterstitial();
    }

    /// <summary>
    /// Only the colour changes: grey below the XP threshold, white at or above it. The buttons stay
    /// tappable, and their click handlers repeat the XP check to block a locked quiz.
    /// </summary>
    private void CheckSuperFanButtonStatus()
    {
        if (MainPage.objUser.XP < MainPage.intUnlockSuperFanXP) //SuperFan Quiz button locked
        {
            btnSuperFanQuiz.BackgroundColor = Colors.Gray;
            BtnSuperFanQuizLeague.BackgroundColor = Colors.Gray;
        }
        else  //SuperFan Quiz button unlocked
        {
            btnSuperFanQuiz.BackgroundColor = Colors.White;
            BtnSuperFanQuizLeague.BackgroundColor = Colors.White;
        }
    }

    /// <summary>
    /// true builds the guest layout and false the logged-in layout. CheckConnection chooses between
    /// them from the SQLite account row.
    /// </summary>
    private void ShowLoginMessage(bool blnShowLoginMessage)
    {
        if (blnShowLoginMessage)
        {
            LblLogin.IsVisible = true;
            // InputTransparent lets taps pass through, which stops the watch-ad button without
            // touching IsEnabled. Guests can still reach an ad through btnFanQuiz, which calls
            // WatchAd for them.
            BtnWatchAd.InputTransparent = true;
            BtnWatchAd.BackgroundColor = Colors.Gray;

            //Free user - display XP play only XP

            //Show the message to login or register on the League tab
            GridLeagueButtons.IsVisible = false;
            LblLeagueEntryPrice.IsVisible = false;
            LblLeaguePlayMessage.Text = "&lt;p&gt;Win prizes faster by earning gold sovereigns, streak freezes and XP in the quiz league&lt;/p&gt; &lt;br/&gt; &lt;p&gt;Login or register to enter&lt;/p&gt;";
            LblFanQuizLeagueXP.IsVisible = false;
            LblSuperFanQuizLeagueXP.IsVisible = false;




            LblXPHeader.Text = "Practise";
            LblXPInstruction.Text = "Watch an ad to practise or login to play without ad and earn XP to win prizes!";


            //Hide the category quiz and leaderboard
            LblCategoryInstruction.Text = "&lt;p&gt;Answer questions in specific James Bond categories&lt;/p&gt; &lt;br/&gt; &lt;p&gt;Login or register to play&lt;/p&gt;";
            BtnCategoryQuiz.IsVisible = false;


            //Hide the head-to-head and coin elements
            BtnHeadToHeadFanQuiz.IsVisible = false;
            BtnHeadToHeadSuperFanQuiz.IsVisible = false;
            lblHeadToHeadFanQuizCost.IsVisible = false;
            lblHeadToHeadSuperFanQuizCost.IsVisible = false;

            LblHeadToHeadInstruction.Text = "&lt;p&gt;Challenge other players and win Gold Sovereigns.&lt;/p&gt;&lt;br&gt;&lt;p&gt;Each player stakes Gold Sovereigns and answers the same 10 questions - most correct answers wins.&lt;/p&gt;&lt;br&gt;&lt;p&gt;The winner gets all Gold Sovereigns staked.&lt;/p&gt;&lt;br&gt;&lt;p&gt;Login or register to play&lt;/p&gt;";

            //Set the active tab to XP tab
            TabAContent.IsVisible = false;
            // Guests always land on the XP tab whatever OnAppearing chose, because the league,
            // category and head-to-head actions are hidden from them.
            TabBContent.IsVisible = true;
            TabCContent.IsVisible = false;
            TabDContent.IsVisible = false;


            // Guests are shown no coin balance.
            SLCoins.IsVisible = false;
        }
        else
        {

            LblLogin.IsVisible = false;
            BtnWatchAd.InputTransparent = false;
            BtnWatchAd.BackgroundColor = Colors.White;

            //Logged in - display XP and coins elements and categories

            LblCoins.Text = "Gold Sovereigns: " + MainPage.objUser.Coins.ToString();

            //League entry cost message
            if (MainPage.objUser.LeagueEntryExpiryDateTime == "" || Convert.ToDateTime(MainPage.objUser.LeagueEntryExpiryDateTime) < DateTime.Now)
            {
                // An empty or past expiry means today's free entry has not been used. The empty
                // check runs first, so Convert.ToDateTime never receives an empty string and
                // cannot throw a FormatException.
                LblLeagueEntryPrice.Text = "First league entry of the day is free - use it now!";
            }
            else
            {
                // SubmitScore sets the same text whenever the server returns a new league entry
                // expiry.
                LblLeagueEntryPrice.Text = "League entry costs 1 gold sovereign";
            }

            GridLeagueButtons.IsVisible = true;
            LblLeagueEntryPrice.IsVisible = true;
            LblLeaguePlayMessage.Text = "&lt;p&gt;Win prizes faster by earning gold sovereigns, streak freezes and XP in the quiz league&lt;/p&gt; &lt;br/&gt; Choose a difficulty to enter the league:";
            LblFanQuizLeagueXP.IsVisible = true;
            LblSuperFanQuizLeagueXP.IsVisible = true;



            LblXPHeader.Text = "Earn XP Only";
            LblXPInstruction.Text = "No gold sovereigns needed to play, but you can still earn XP and win prizes";

            LblCategoryInstruction.Text = "Answer questions in specific James Bond categories";
            BtnCategoryQuiz.IsVisible = true;

            BtnHeadToHeadFanQuiz.IsVisible = true;
            BtnHeadToHeadSuperFanQuiz.IsVisible = true;
            lblHeadToHeadFanQuizCost.IsVisible = true;
            lblHeadToHeadSuperFanQuizCost.IsVisible = true;
            LblHeadToHeadInstruction.Text = "&lt;p&gt;Challenge other players and win Gold Sovereigns.&lt;/p&gt;&lt;br&gt;&lt;p&gt;Each player stakes Gold Sovereigns and answers the same 10 questions - most correct answers wins.&lt;/p&gt;&lt;br&gt;&lt;p&gt;The winner gets all Gold Sovereigns staked.&lt;/p&gt;";

            SLCoins.IsVisible = true;
        }
    }

    /// <summary>
    /// When online it hides the offline banner. Until the score has been submitted it applies the
    /// login layout from the SQLite row, not from objUser.LoggedIn. It then unlocks the quiz
    /// buttons and decides on the banner ad. When offline it shows the banner and greys out the
    /// Fan, SuperFan and watch-ad buttons.
    /// </summary>
    async void CheckConnection()
    {
        blnCheckConnectionRunning = true;
        if (MainPage.objNetConnection.CheckNetConnection())
        {
            // The fade is started and not awaited; the empty continuation only consumes the
            // returned task.
            lblConnection.FadeTo(0, 250).ContinueWith(result => { });

            //Check if logged in
            if (blnScoreSubmitted == false)
            {

                //Check if user is logged in
                using (var conn = new SQLite.SQLiteConnection(MainPage.strDBCompletePath))
                {
                    // sqlite-net creates the table only if it is missing, so the query below
                    // cannot fail on a fresh database.
                    conn.CreateTable<Models.UserAccount>();
                    // Row Id=1 is the single local account; the LoggedIn=1 filter makes the result
                    // empty for a guest.
                    var strUserResults = conn.Query<Models.UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");

                    if (strUserResults.Count() > 0) //Logged in
                    {
                        ShowLoginMessage(false);

                    }
                    else //Not logged in - displaying XP instead of score/prizes
                    {
                        ShowLoginMessage(true);
                    }
                }

            }
            //End of logged in check



            btnFanQuiz.InputTransparent = false;
            btnFanQuiz.BackgroundColor = Colors.White;
            btnSuperFanQuiz.InputTransparent = false;
            // SuperFan's colour depends on the XP threshold, not on the connection, so it is not
            // simply set to white like the Fan button.
            CheckSuperFanButtonStatus();


            ShowAdsCheck();
        }
        else
        {
            lblConnection.FadeTo(1, 250).ContinueWith(result => { });

            // Offline, the quiz buttons go grey and ignore taps. The SuperFan colour is forced to
            // grey here, not taken from the XP check.
            btnFanQuiz.InputTransparent = true;
            btnFanQuiz.BackgroundColor = Colors.Gray;
            btnSuperFanQuiz.InputTransparent = true;
            btnSuperFanQuiz.BackgroundColor = Colors.Gray;

            BtnWatchAd.InputTransparent = true;
            BtnWatchAd.BackgroundColor = Colors.Gray;

        }

        blnCheckConnectionRunning = false;
    }


    private void Connectivity_ConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        if (!blnCheckConnectionRunning)
        {
            blnCheckConnectionRunning = true;
            CheckConnection();
            blnCheckConnectionRunning = false;
        }
    }

    /// <summary>
    /// The reply is comma-separated. Field 0 is "0" on error, with the message in field 1. On
    /// success the fields are: 1 total XP, 2 streak, 3 streak expiry, 4 prize tokens, 5 league
    /// entry expiry (may be empty), 6 coins, 7 correct answers, 8 category-completed flag, 9
    /// head-to-head data and 10 ingots. Any exception ends in one of the alerts below and leaves
    /// objUser unchanged.
    /// </summary>
    private async Task SubmitScore()
    {
        try
        {
            string strServerResponse = "";
            // The session comes from objUser. The other parameters are the values stored by the
            // constructor, with the coin token as passed in.
            string uri = MainPage.strWebsite + "submit-scorev3.php?session=" + MainPage.objUser.SessionID +
                "&score=" + strScore +
                "&difficulty=" + strDifficulty +
                "&answers=" + strUserAnswers + "&league=" + strLeagueEntry +
                "&category=" + intCategoryPK.ToString() +
                "&challenge=" + strChallengeKey +
                "&cointoken=" + strCoinToken;

            // A non-success HTTP status makes GetStringAsync throw HttpRequestException, which the
            // last catch handles.
            strServerResponse = await client.GetStringAsync(uri);
            // An empty reply shows nothing and changes no state.
            if (strServerResponse != "")
            {
                string[] strCommaSeparator = new string[] { "," };
                var strServerResponseList = strServerResponse.Split(strCommaSeparator, StringSplitOptions.None).ToList();
                if (strServerResponseList[0] == "0") //Error saving the score
                {
                    // Leaving the flag false lets CheckConnection, and any later run of it, apply
                    // the login layout again.
                    blnScoreSubmitted = false;

                    if (!blnCheckConnectionRunning)
                    {
                        blnCheckConnectionRunning = true;
                        CheckConnection();
                        blnCheckConnectionRunning = false;
                    }
                    var strError = "There was an error saving your score. ";

                    // Only the reply "Invalid score submission" keeps the generic text; any other
                    // server message is shown exactly as sent.
                    if (strServerResponseList[1] != "Invalid score submission")
                    {
                        strError = strServerResponseList[1];
                    }

                    await DisplayAlert("Error", strError, "OK");
                }
                else
                {
                    // Set before the alerts, so the CheckConnection run further down skips the
                    // login-layout part.
                    blnScoreSubmitted = true;

                    var strXPMsg = "";
                    // Must run before objUser.XP is overwritten below. Example: XP 200 plus 30
                    // earned in this quiz gives 230, and a server total of 250 triggers the bonus
                    // message.
                    if (Convert.ToInt64(strServerResponseList[1]) > (MainPage.objUser.XP + intLocalXP))
                    {
                        strXPMsg = "\n\nBonus XP also awarded for streak level increase! ";
                    }

                    var strPrizeMsg = "";
                    // Compared before PrizeTokens is overwritten further down; any rise in the
                    // server's count counts as a new diamond.
                    if (Convert.ToInt64(strServerResponseList[4]) > MainPage.objUser.PrizeTokens)
                    {
                        strPrizeMsg = "\n\nYou've earned a diamond! ";
                    }

                    var strLeaderBoardMsg = "";
                    if (strLeagueEntry == "1") //It was a league quiz
                    {
                        strLeaderBoardMsg = " and league entry has been submitted - good luck! ";
                    }

                    var strCategoryMsg = "";
                    // Example: field 7 = 10 with field 8 = "1" gives the completed message, while
                    // 9 correct answers, or field 8 set to anything else, gives the retry message.
                    // A category that was already completed produces no category message at all.
                    if (intCategoryPK > 0 && !blnCompleted) //It's a category quiz
                    {
                        if (Convert.ToInt16(strServerResponseList[7]) == 10 && strServerResponseList[8] == "1") //All correct answers - quiz category is completed 
                        {
                            strCategoryMsg = "\n\nNew category completed!";
                        }
                        else
                        {
                            strCategoryMsg = "\n\nSorry you didn't complete the category this time - have another go";
                        }
                    }




                    string strHeadToHeadMsg = "";
                    // A duel field of "0" means no head-to-head attempt. Any other value is split
                    // on the literal "<field>" marker.
                    string challengeResponse = strServerResponseList[9];

                    if (challengeResponse != "0") //There was a head to head quiz attempt
                    {
                        string[] strFieldSeparator = new string[] { "<field>" };
                        var challengeResponseList = challengeResponse.Split(strFieldSeparator, StringSplitOptions.None).ToList();
                        // Example: "2<field>1<field>Rival<field>7" gives qualifier "2", result
                        // "1", name "Rival" and opponent score "7". Any qualifier other than "2"
                        // only confirms that the challenge was submitted.
                        string qualifier = challengeResponseList[0];
                        if (qualifier != "2") //If challenge is still pending
                        {
                            strHeadToHeadMsg = "Your duel challenge has been submitted. We'll notify you When another player has taken up your challenge.\n\n";
                        }
                        else //Challenge is complete - you were challenged
                        {
                            string wonString = challengeResponseList[1];
                            string challengerName = challengeResponseList[2];
                            string scoreString = challengeResponseList[3];
                            // Result codes: "1" means this player lost, "2" means they won, and
                            // any other value is a draw. Field 7 of the main reply supplies this
                            // player's side of the score, so the loss text reads "Rival won
                            // against you 7 - 5".
                            if (wonString == "1") //You lost
                            {
                                strHeadToHeadMsg = challengerName + " won against you " + scoreString + " - " + strServerResponseList[7] + "\n\n";
                            }
                            else if (wonString == "2") //You won
                            {
                                strHeadToHeadMsg = "You won against " + challengerName + " " + strServerResponseList[7] + " - " + scoreString + "\n\n";
                            }
                            else //Draw
                            {
                                strHeadToHeadMsg = "It was a draw between you and " + challengerName + " " + strServerResponseList[7] + " - " + scoreString + "\n\n";
                            }
                        }
                    }


                    // The messages are joined in a fixed order: duel result, save confirmation,
                    // category, league, bonus XP and then prize. Empty parts add nothing.
                    await DisplayAlert("Quiz Review", strHeadToHeadMsg + "Your points & XP have been saved" + strCategoryMsg + strLeaderBoardMsg + strXPMsg + strPrizeMsg, "OK");

                    //Update local user
                    using (var conn = new SQLite.SQLiteConnection(MainPage.strDBCompletePath))
                    {

                        conn.CreateTable<Models.UserAccount>();
                        // The local state is updated only if the SQLite row still shows a
                        // logged-in account; otherwise the server's values are shown but not
                        // stored.
                        var objlogin = conn.Query<Models.UserAccount>("select * from UserAccount where Id=1 AND LoggedIn=1");
                        if (objlogin.Count() > 0)
                        {
                            // objUser is updated first, because the notification times and the SQL
                            // update below read from it or from the same reply fields.
                            MainPage.objUser.XP = Convert.ToInt64(strServerResponseList[1]);
                            MainPage.objUser.Streak = Convert.ToInt64(strServerResponseList[2]);
                            MainPage.objUser.StreakExpiryDateTime = MainPage.objUser.ConvertStreakExpiry(strServerResponseList[3]);

                            // Permission is requested only when notifications are off; scheduling
                            // goes ahead either way.
                            if (await Plugin.LocalNotification.LocalNotificationCenter.Current.AreNotificationsEnabled() == false)
                            {
                                await Plugin.LocalNotification.LocalNotificationCenter.Current.RequestNotificationPermission();
                            }

                            // ID 101 is the streak reminder, timed from the streak expiry in field
                            // 3 through ConvertStreakExpiryToAlarmDateTime. ID 102 below is the
                            // month-end reminder, so the two reminders keep separate IDs.
                            var request = new NotificationRequest
                            {
                                NotificationId = 101, // Unique ID for the notification
                                Title = "Your daily streak runs out soon!",
                                Description = "Play now to keep your daily streak active",

                                CategoryType = NotificationCategoryType.Email,

                                ReturningData = "Dummy data",
                                Schedule =
                                {
                                        NotifyTime = MainPage.objUser.ConvertStreakExpiryToAlarmDateTime(strServerResponseList[3], 5)
                                    }
                            };

                            await LocalNotificationCenter.Current.Show(request);

                            // The second reminder is also derived from field 3, through
                            // ConvertStreakExpiryToLastDayOfMonth.
                            request = new NotificationRequest
                            {
                                NotificationId = 102, // Unique ID for the notification
                                Title = "Last chance to win league prizes this month!",
                                Description = "It's the last day of this month's James Bond Quiz League - don't miss out and get your scores entered soon",

                                CategoryType = NotificationCategoryType.Error,

                                ReturningData = "Dummy data",
                                Schedule =
                    {
                        NotifyTime = MainPage.objUser.ConvertStreakExpiryToLastDayOfMonth(strServerResponseList[3])
                    }
                            };

                            await LocalNotificationCenter.Current.Show(request);

                            MainPage.objUser.PrizeTokens = Convert.ToInt64(strServerResponseList[4]);
                            // An empty field 5 keeps the stored league entry expiry and leaves the
                            // price text as it is.
                            if (strServerResponseList[5] != "")
                            {
                                MainPage.objUser.LeagueEntryExpiryDateTime = MainPage.objUser.ConvertLeagueEntryExpiry(strServerResponseList[5]);
                                LblLeagueEntryPrice.Text = "League entry costs 1 gold sovereign";
                            }

                            MainPage.objUser.Coins = Convert.ToInt64(strServerResponseList[6]);
                            MainPage.objUser.Ingots = Convert.ToInt64(strServerResponseList[10]);

                            // Query is used here to run an UPDATE. The ? placeholders are filled
                            // in argument order, so the column list and the argument list must
                            // stay in step. Unlike ChargeCoin's update, this one also writes
                            // Ingots.
                            conn.Query<Models.UserAccount>("update UserAccount set XP = ?, Streak = ?, StreakExpiryDateTime = ?, PrizeTokens = ?, LeagueEntryExpiryDateTime = ?, Coins = ?, Ingots = ? where Id=1", MainPage.objUser.XP, MainPage.objUser.Streak, MainPage.objUser.StreakExpiryDateTime, MainPage.objUser.PrizeTokens, MainPage.objUser.LeagueEntryExpiryDateTime, MainPage.objUser.Coins, MainPage.objUser.Ingots);

                            LblCoins.Text = "Gold Sovereigns: " + MainPage.objUser.Coins.ToString();

                        }
                    }


                    // blnScoreSubmitted is now true, so this run only refreshes the button states
                    // and ads.
                    if (!blnCheckConnectionRunning)
                    {
                        blnCheckConnectionRunning = true;
                        CheckConnection();
                        blnCheckConnectionRunning = false;
                    }

                    CheckSuperFanButtonStatus();
                }

            }
        }
        catch (IOException)
        {
            // Both offline alerts leave blnScoreSubmitted unchanged; no retry starts by itself.
            await DisplayAlert("No Connection", "You are offline. To submit your score, please retry when you have an Internet connection.", "OK");
        }
        catch (System.Net.WebException)
        {
            await DisplayAlert("No Connection", "You are offline. To submit your score, please retry when you have an Internet connection.", "OK");
        }
        catch (Exception)
        {
            // Also reached by HttpRequestException and by a reply with too few fields or
            // non-numeric values where numbers are parsed.
            await DisplayAlert("Error", "There was an unknown error.", "OK");
        }
    }

    private async void BtnShareScore_Clicked(object sender, EventArgs e)
    {
        // The shared text gives the score out of 150, built from strScore.
        await Microsoft.Maui.ApplicationModel.DataTransfer.Share.RequestAsync(new ShareTextRequest
        {
            Text = "I just scored " + strScore + "/150 on The Ultimate James Bond Fan Quiz. \r\n\r\nAvailable on Google Play: https://play.google.com/store/apps/details?id=com.JamesBondFanQuiz",
            Title = "Play The Ultimate James Bond Fan Quiz",
            Subject = "Play The Ultimate James Bond Fan Quiz",

        });
    }

    /// <summary>
    /// Guests go through WatchAd, which loads a rewarded ad with the "practise" key. Logged-in
    /// users go straight to a new Fan quiz.
    /// </summary>
    private async void BtnFanQuiz_Clicked(object sender, EventArgs e)
    {
        // Sets MainPage's static flag; this page's own field of the same name is not touched.
        MainPage.blnFanQuizButtonClicked = true;

        btnFanQuiz.IsEnabled = false;
        btnSuperFanQuiz.IsEnabled = false;

        if (MainPage.objUser.LoggedIn != 1)
        {
            await WatchAd();
        }
        else
        {
            await Navigation.PushAsync(new QuizPage(1, 0, 0, false, false, ""));
            // After PushAsync the new page is last in the stack and this page is second to last,
            // so removing Count - 2 takes this result page out of the back path.
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
        }


        // IsEnabled is restored here, but the InputTransparent lock that WatchAd set stays until
        // the ad timeout or RefreshUIAfterAdCall lifts it. CheckSuperFanButtonStatus then fixes
        // the SuperFan colour again.
        btnFanQuiz.IsEnabled = true;
        btnSuperFanQuiz.IsEnabled = true;
        CheckSuperFanButtonStatus();

    }

    private async void BtnSuperFanQuiz_Clicked(object sender, EventArgs e)
    {

        // The same threshold as CheckSuperFanButtonStatus: XP below intUnlockSuperFanXP keeps the
        // quiz locked and only shows the message.
        if (MainPage.objUser.XP < MainPage.intUnlockSuperFanXP)
        {
            await DisplayAlert("Unlock SuperFan Quiz At " + MainPage.intUnlockSuperFanXP.ToString() + " XP", "Score over " + MainPage.intUnlockSuperFanXP.ToString() + " XP to access the SuperFan Quiz. ", "OK");
        }
        else //Unlocked
        {
            btnFanQuiz.IsEnabled = false;
            btnSuperFanQuiz.IsEnabled = false;

            // In the calls on this page, the first QuizPage argument is 1 for Fan and 2 for
            // SuperFan, the third is 1 for a league entry, the fifth is true for head-to-head, and
            // the last is the coin token.
            await Navigation.PushAsync(new QuizPage(2, 0, 0, false, false, ""));
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);

            btnFanQuiz.IsEnabled = true;
            btnSuperFanQuiz.IsEnabled = true;

        }
    }

    private void BannerAd_Tapped(object sender, EventArgs e)
    {
        // Requires a connection and a non-empty link. A link starting with "http" opens outside
        // the app; any other non-empty link opens the purchase page instead.
        if (MainPage.objNetConnection.CheckNetConnection() && MainPage.objAdvert.Link != "")
        {
            if (MainPage.objAdvert.Link.Substring(0, 4) == "http")
            {
                Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(MainPage.objAdvert.Link);
            }
            else
            {
                Navigation.PushAsync(new PurchaseFullVersionPage());
            }
        }
    }

    /// <summary>
    /// Once the full version is bought, ads are hidden. Without it, an ad choice other than -1
    /// shows them, and -1 leaves the banner's visibility as it was.
    /// </summary>
    private async void ShowAdsCheck()
    {
        //Check if user has already bought the full version
        MainPage.intFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");

        if (MainPage.intFullVersion == 1) //Hide all ads regardless of the AdChoice
        {
            ShowAds(false);
        }
        else
        {
            if (MainPage.intAdChoice != -1) //If user reset xp or downloaded app from promo - show ads
            {
                ShowAds(true);
            }
        }
    }

    /// <summary>
    /// For the show path, the product price is fetched first, and the banner appears only while a
    /// connection is present. The hide path needs no connection.
    /// </summary>
    private async void ShowAds(bool show)
    {
        if (show == true)
        {
            //Get product id
            await MainPage.objAdvert.GetProductPrice();

            if (MainPage.objNetConnection.CheckNetConnection())
            {
                await UpdateBanner();

                BannerAd.IsVisible = true;

            }

        }
        else
        {
            BannerAd.IsVisible = false;
        }
    }

    /// <summary>
    /// Each banner part is shown only when its text or image path is non-empty, and it is cleared
    /// otherwise. This keeps content from an earlier advert from lingering.
    /// </summary>
    private async Task UpdateBanner()
    {
        //Update the banner advert from the object and make it visible
        await MainPage.objAdvert.GetAdDetails();

        if (MainPage.objAdvert.Header != "")
        {
            LblHeader.Text = MainPage.objAdvert.Header;
            LblHeader.IsVisible = true;
        }
        else
        {
            LblHeader.Text = "";
            LblHeader.IsVisible = false;
        }

        if (MainPage.objAdvert.ImageHeaderPath != "")
        {
            ImgHeader.Source = MainPage.objAdvert.ImageHeaderPath;
            ImgHeader.IsVisible = true;
        }
        else
        {
            ImgHeader.Source = "";
            ImgHeader.IsVisible = false;
        }

        if (MainPage.objAdvert.MainText != "")
        {
            LblMainText.Text = MainPage.objAdvert.MainText;
            LblMainText.IsVisible = true;
        }
        else
        {
            LblMainText.Text = "";
            LblMainText.IsVisible = false;
        }

        // BackgroundColour is parsed as a hex colour string by Color.FromArgb.
        BannerAd.BackgroundColor = Color.FromArgb(MainPage.objAdvert.BackgroundColour);


    }

    /// <summary>
    /// Locks or unlocks the watch-ad, Fan and SuperFan buttons together, through InputTransparent
    /// and grey or white backgrounds rather than IsEnabled. blnWatchAdClicked records the state.
    /// Unlocking makes SuperFan white whatever the user's XP.
    /// </summary>
    public void EnableWatchAdButton(bool enabled)
    {
        if (enabled)
        {
            blnWatchAdClicked = false;

            BtnWatchAd.InputTransparent = false;
            BtnWatchAd.BackgroundColor = Colors.White;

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

            btnFanQuiz.InputTransparent = true;
            btnFanQuiz.BackgroundColor = Colors.Gray;

            btnSuperFanQuiz.InputTransparent = true;
            btnSuperFanQuiz.BackgroundColor = Colors.Gray;
        }
    }

    private async void BtnWatchAd_Clicked(object sender, EventArgs e)
    {
        await WatchAd();

    }


    /// <summary>
    /// The XP check comes first, then the coin check. A single coin is enough, because ChargeCoin
    /// uses its defaults of amount 1 and category 0 for a league entry. With no coins the user is
    /// offered an ad instead.
    /// </summary>
    private async void BtnSuperFanQuizLeague_Clicked(object sender, EventArgs e)
    {

        if (MainPage.objUser.XP < MainPage.intUnlockSuperFanXP)
        {
            await DisplayAlert("Unlock SuperFan Quiz League At " + MainPage.intUnlockSuperFanXP.ToString() + " XP", "Score over " + MainPage.intUnlockSuperFanXP.ToString() + " XP to access the SuperFan Quiz League. ", "OK");
        }
        else //Unlocked
        {
            BtnFanQuizLeague.IsEnabled = false;
            BtnSuperFanQuizLeague.IsEnabled = false;

            if (MainPage.objUser.Coins > 0)
            {
                var result = await ChargeCoin();
                if (result)
                {
                    // The token stored by the successful ChargeCoin goes to the league QuizPage;
                    // the third argument of 1 marks it as a league entry.
                    await Navigation.PushAsync(new QuizPage(2, 0, 1, false, false, strCoinToken));
                    Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                }
            }
            else
            {
                if (await DisplayAlert("Watch Advert?", "League entry costs 1 gold sovereign to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks") == true)
                {
                    WatchAd();
                }
            }

            BtnFanQuizLeague.IsEnabled = true;
            BtnSuperFanQuizLeague.IsEnabled = true;

        }


    }

    /// <summary>
    /// Same flow as the SuperFan league button without the XP check: a charge of 1 coin, then a Fan
    /// league quiz.
    /// </summary>
    private async void BtnFanQuizLeague_Clicked(object sender, EventArgs e)
    {
        BtnFanQuizLeague.IsEnabled = false;
        BtnSuperFanQuizLeague.IsEnabled = false;

        if (MainPage.objUser.Coins > 0)
        {
            var result = await ChargeCoin();
            if (result)
            {
                await Navigation.PushAsync(new QuizPage(1, 0, 1, false, false, strCoinToken));
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            }
        }
        else
        {
            if (await DisplayAlert("Watch Advert?", "League entry costs 1 gold sovereign to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks") == true)
            {
                WatchAd();
            }
        }

        BtnFanQuizLeague.IsEnabled = true;
        BtnSuperFanQuizLeague.IsEnabled = true;
    }

    /// <summary>
    /// The reply is "0,message" on error; any other first field means success, with the new coin
    /// balance and a coin token in fields 1 and 2. The method returns false on an empty reply, an
    /// error reply or any exception, and on every false path the balance and the token stay
    /// unchanged. Head-to-head buttons pass category -1, while league buttons use 0.
    /// </summary>
    private async Task<bool> ChargeCoin(int amount = 1, int category = 0)
    {
        //Charge coin and store the returned coin token
        try
        {
            string strURL = MainPage.strWebsite + "charge-coin.php?session=" + MainPage.objUser.SessionID + "&amount=" + amount.ToString() + "&category=" + category.ToString();

            string strServerResponse = await client.GetStringAsync(strURL);
            if (strServerResponse != "")
            {
                string[] strCommaSeparator = new string[] { "," };
                var strServerResponseList = strServerResponse.Split(strCommaSeparator, StringSplitOptions.None).ToList();
                if (strServerResponseList[0] == "0") //Error - message sent in the second field
                {

                    await DisplayAlert("Error", strServerResponseList[1], "OK");
                    return false;
                }
                else
                {
                    MainPage.objUser.Coins = Convert.ToInt64(strServerResponseList[1]);
                    strCoinToken = strServerResponseList[2];
                    using (var conn = new SQLite.SQLiteConnection(MainPage.strDBCompletePath))
                    {
                        conn.CreateTable<Models.UserAccount>();
                        // Writes the same columns as SubmitScore except Ingots, so the stored coin
                        // balance matches objUser right after the charge.
                        conn.Query<Models.UserAccount>("update UserAccount set XP = ?, Streak = ?, StreakExpiryDateTime = ?, PrizeTokens = ?, LeagueEntryExpiryDateTime = ?, Coins = ? where Id=1", MainPage.objUser.XP, MainPage.objUser.Streak, MainPage.objUser.StreakExpiryDateTime, MainPage.objUser.PrizeTokens, MainPage.objUser.LeagueEntryExpiryDateTime, MainPage.objUser.Coins);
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
        catch (System.Net.WebException)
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
    /// The timeout starts before any request, so the buttons unlock after 5 seconds even if the
    /// request or the ad load is still pending. Logged-in users fetch a reward key from the server
    /// and pass it with the session as the ad's custom data and user id. Guests get the "practise"
    /// key and no options.
    /// </summary>
    private async Task WatchAd()
    {
        StartAdTimeout();

        EnableWatchAdButton(false);
        try
        {
            if (MainPage.objUser.LoggedIn == 1)
            {
                string uri = MainPage.strWebsite + "get-reward-key.php?session=" + MainPage.objUser.SessionID;

                string strServerResponse = await client.GetStringAsync(uri);
                if (strServerResponse != "")
                {
                    string[] strCommaSeparator = new string[] { "," };
                    var strServerResponseList = strServerResponse.Split(strCommaSeparator, StringSplitOptions.None).ToList();
                    if (strServerResponseList[0] == "0") //Error - message sent as reward key field
                    {

                        await DisplayAlert("Error", strServerResponseList[1], "OK");

                    }
                    else
                    {
                        MainPage.strRewardKey = strServerResponseList[1];

                        // An empty key field counts as an error, and no ad is loaded.
                        if (MainPage.strRewardKey.Length > 0)
                        {
                            Plugin.MauiMTAdmob.Extra.MTRewardedAdOptions options = new Plugin.MauiMTAdmob.Extra.MTRewardedAdOptions
                            {
                                UserId = MainPage.objUser.SessionID,
                                CustomData = MainPage.strRewardKey
                            };

                            Plugin.MauiMTAdmob.CrossMauiMTAdmob.Current.LoadRewarded(MainPage.strRewardedAdID, options);
                        }
                        else
                        {
                            await DisplayAlert("Error", "Reward key missing", "OK");
                        }
                        
                    }
                }

            }
            else //Practise quiz not logged in
            {
                MainPage.strRewardKey = "practise";
                Plugin.MauiMTAdmob.CrossMauiMTAdmob.Current.LoadRewarded(MainPage.strRewardedAdID, null);
            }
        }
        catch (IOException)
        {
            // Each failure path unlocks the buttons at once instead of waiting for the timeout.
            EnableWatchAdButton(true);
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");

        }
        catch (System.Net.WebException)
        {
            EnableWatchAdButton(true);
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");

        }
        catch (Exception)
        {
            EnableWatchAdButton(true);
            await DisplayAlert("Error", "There was an unknown error.", "OK");

        }
        await Task.Delay(1);
    }

    /// <summary>
    /// Each tab handler shows one content area and hides the other three, then sets the four icons
    /// so that only the tapped tab uses its selected image.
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
    /// Only logged-in users go on; guests never see this button, and for them a tap does nothing.
    /// </summary>
    private async void BtnCategoryQuiz_Clicked(object sender, EventArgs e)
    {

        if (MainPage.objUser.LoggedIn == 1)
        {
            await Navigation.PushAsync(new QuizCategoryPage());
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
        }

    }

    /// <summary>
    /// A head-to-head Fan challenge costs 1 coin, charged with category -1. It opens a Fan QuizPage
    /// with the head-to-head flag set and the new token.
    /// </summary>
    private async void BtnHeadToHeadFanQuiz_Clicked(object sender, EventArgs e)
    {
        BtnHeadToHeadFanQuiz.IsEnabled = false;
        BtnHeadToHeadSuperFanQuiz.IsEnabled = false;

        if (MainPage.objUser.Coins > 0)
        {
            var result = await ChargeCoin(1, -1);
            if (result)
            {

                await Navigation.PushAsync(new QuizPage(1, 0, 0, false, true, strCoinToken));
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            }
        }
        else
        {
            if (await DisplayAlert("Watch Advert?", "Head-to-head Fan challenge costs 1 gold sovereign to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks") == true)
            {
                WatchAd();
            }
        }

        BtnHeadToHeadFanQuiz.IsEnabled = true;
        BtnHeadToHeadSuperFanQuiz.IsEnabled = true;
    }

    private async void BtnHeadToHeadSuperFanQuiz_Clicked(object sender, EventArgs e)
    {
        BtnHeadToHeadFanQuiz.IsEnabled = false;
        BtnHeadToHeadSuperFanQuiz.IsEnabled = false;

        // Coins > 1 means at least 2 coins, the SuperFan duel stake. With exactly 1 coin the user
        // is offered an ad instead.
        if (MainPage.objUser.Coins > 1)
        {
            var result = await ChargeCoin(2, -1); //It costs twice as much for an SFQ head to head
            if (result)
            {

                await Navigation.PushAsync(new QuizPage(2, 0, 0, false, true, strCoinToken));
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            }
        }
        else
        {
            if (await DisplayAlert("Watch Advert?", "Head-to-head Fan challenge costs 2 gold sovereigns to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks") == true)
            {
                WatchAd();
            }
        }
        

        BtnHeadToHeadFanQuiz.IsEnabled = true;
        BtnHeadToHeadSuperFanQuiz.IsEnabled = true;
    }


}
