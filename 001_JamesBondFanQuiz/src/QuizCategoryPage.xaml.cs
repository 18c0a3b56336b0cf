/*
 * Lists quiz categories fetched from the server, starts a category quiz when tapped, and lets the
 * player watch a rewarded ad to earn coins. OnAppearing shows the coin balance, listens for
 * connectivity changes and loads categories into the collection the list view is bound to. A tap
 * runs OnItemTapped, which replays a completed category for free, charges one coin through
 * ChargeCoin (server first, then local SQLite), or offers WatchAd when the balance is zero. Two
 * flags block category taps while a tap or an ad request is in progress. A five-second timer
 * re-enables the Watch Ad button unless RefreshUIAfterAdCall stops it first.
 */
using Plugin.MauiMTAdmob;
using Plugin.MauiMTAdmob.Extra;
using System.Collections.ObjectModel;
using System.Timers;
using Microsoft.Maui.ApplicationModel;

namespace JamesBondFanQuiz;

public partial class QuizCategoryPage : ContentPage
{
    /// <summary>
    /// Scratch holder reused by GetCategories; a new instance is created for each record, so each
    /// list item is a distinct object.
    /// </summary>
    private JamesBondFanQuiz.Models.QuizCategory objQuizCategory;
    /// <summary>
    /// Always returns the same readonly collection; since the list view is bound to it, Clear and
    /// Add in GetCategories update the screen directly.
    /// </summary>
    private ObservableCollection<JamesBondFanQuiz.Models.QuizCategory> QuizCategories
    {
        get { return quizCategories; }
    }
    private readonly ObservableCollection<JamesBondFanQuiz.Models.QuizCategory> quizCategories = new ObservableCollection<JamesBondFanQuiz.Models.QuizCategory>();
    /// <summary>
    /// One client is shared by all three server requests on this page.
    /// </summary>
    private HttpClient client = new HttpClient();
    /// <summary>
    /// Set from the third field of a successful ChargeCoin reply and passed to QuizPage; replayed
    /// categories pass an empty token instead.
    /// </summary>
    private string strCoinToken = "";
    private bool blnCategoryTapped;
    /// <summary>
    /// Set and cleared only through EnableWatchAdButton; while true, OnItemTapped also ignores
    /// category taps.
    /// </summary>
    private bool blnWatchAdClicked;

    // Timeout timer for the rewarded ad
    private System.Timers.Timer adTimer;

    public QuizCategoryPage()
    {
        InitializeComponent();
        CollectionViewQuizCategories.ItemsSource = QuizCategories;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Subscribed here and removed in OnDisappearing, so the handler is not added twice when
        // the page reappears.
        Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        CheckConnection();
        LblCoins.Text = "Gold Sovereigns: " + MainPage.objUser.Coins;

        // When offline, nothing loads here; the connectivity handler loads the list later if it is
        // still empty.
        if (MainPage.objNetConnection.CheckNetConnection())
        {
            await GetCategories();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
    }

    /// <summary>
    /// Cancels the pending timeout, shows the coin count now held in MainPage.objUser and
    /// re-enables the button.
    /// </summary>
    public async void RefreshUIAfterAdCall()
    {
        StopAdTimeout();
        LblCoins.Text = "Gold Sovereigns: " + MainPage.objUser.Coins;
        EnableWatchAdButton(true);
    }

    private void StartAdTimeout()
    {
        // This is a one-shot 5000 ms timer. If no ad callback reaches RefreshUIAfterAdCall in that
        // time, the Watch Ad button is re-enabled anyway. A timer still pending is stopped first.
        StopAdTimeout();
        adTimer = new System.Timers.Timer(5000);
        adTimer.Elapsed += OnAdTimeout;
        adTimer.AutoReset = false;
        adTimer.Start();
    }

    private void StopAdTimeout()
    {
        if (adTimer != null)
        {
            adTimer.Stop();
            // The handler is detached and the field nulled, so StopAdTimeout can be called again
            // with no effect.
            adTimer.Elapsed -= OnAdTimeout;
            adTimer.Dispose(); // Dispose of the timer
            adTimer = null;
        }
    }

    private void OnAdTimeout(object sender, ElapsedEventArgs e)
    {
        // Elapsed runs on a pool thread, so changes to the button are marshalled to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            EnableWatchAdButton(true);

            StopAdTimeout();
        });
    }

    /// <summary>
    /// Uses InputTransparent so taps are ignored, with a gray background as the visible sign.
    /// </summary>
    public void EnableWatchAdButton(bool enabled)
    {
        if (enabled)
        {
            blnWatchAdClicked = false; // Reset the flag
            BtnWatchAd.InputTransparent = false;
            BtnWatchAd.BackgroundColor = Colors.White;
        }
        else
        {
            blnWatchAdClicked = true;
            BtnWatchAd.InputTransparent = true;
            BtnWatchAd.BackgroundColor = Colors.Gray;
        }
    }

    private async Task GetCategories()
    {
        string url;
        string resultString;
        // Records are separated by <RecordEnd> and fields by <FieldEnd>, in the order name, id,
        // completed. For example, "Films<FieldEnd>3<FieldEnd>1" becomes category "Films" with Id
        // 3, shown as completed.
        string searchStringRecordEnd = "<RecordEnd>";
        string searchStringFieldEnd = "<FieldEnd>";
        var arrayStringRecordEnd = new[] { searchStringRecordEnd };
        var arrayStringFieldEnd = new[] { searchStringFieldEnd };
        string[] arrayString;

        try
        {
            url = MainPage.strWebsite + "browse-categories.php?user=" + MainPage.objUser.SessionID + "&quiz=1";
            resultString = await client.GetStringAsync(url);
            // The list is cleared before parsing so repeated loads do not duplicate entries; an
            // error reply leaves it empty.
            QuizCategories.Clear();

            arrayString = resultString.Split(arrayStringRecordEnd, StringSplitOptions.None);

            List<String> lstRecordList = arrayString.ToList();

            // An error reply starts with a "0" record, and the next record holds the message to
            // show.
            if (lstRecordList[0] == "0")
            {
                lblError.IsVisible = true;
                lblError.Text = lstRecordList[1];
            }
            else
            {
                lblError.IsVisible = false;

                arrayString = resultString.Split(arrayStringRecordEnd, StringSplitOptions.None);

                lstRecordList = arrayString.ToList();

                List<String> lstFieldList = new List<string>();

                // A record with fewer than three fields, or a non-numeric id, throws and reaches
                // the general catch; any categories already added stay in the list.
                foreach (string strRecordItem in lstRecordList)
                {
                    arrayString = strRecordItem.Split(arrayStringFieldEnd, StringSplitOptions.None);

                    lstFieldList = arrayString.ToList();

                    objQuizCategory = new JamesBondFanQuiz.Models.QuizCategory();
                    objQuizCategory.Id = Convert.ToInt32(lstFieldList[1]);
                    objQuizCategory.CategoryName = lstFieldList[0];

                    objQuizCategory.Completed = Convert.ToInt32(lstFieldList[2]);

                    // Only 1 counts as completed and is shown green with black text; any other
                    // value gets black with white text.
                    if (objQuizCategory.Completed == 1)
                    {
                        objQuizCategory.CategoryColour = "#32CD32";
                        objQuizCategory.TextColour = "#000000";
                    }
                    else
                    {
                        objQuizCategory.CategoryColour = "#000000";
                        objQuizCategory.TextColour = "#FFFFFF";
                    }

                    QuizCategories.Add(objQuizCategory);
                }
            }
        }
        catch (System.IO.IOException ioex)
        {
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
        }
        catch (System.Net.WebException webex)
        {
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
        }
        catch (Exception ex)
        {
            // Any other exception, including request failures raised by HttpClient, ends up here.
            await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
        }
    }

    private async void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        CheckConnection();

        // Retries only when the list is empty, so a page opened offline fills itself once the
        // connection returns.
        if (QuizCategories.Count() < 1 && MainPage.objNetConnection.CheckNetConnection())
        {
            await GetCategories();
        }
    }

    private void CheckConnection()
    {
        if (MainPage.objNetConnection.CheckNetConnection())
        {
            // The fade is not awaited; the banner is hidden when online and shown when offline.
            lblConnection.FadeTo(0, 250).ContinueWith(result =>
            {
                //Do nothing
            });
        }
        else
        {
            lblConnection.FadeTo(1, 250).ContinueWith(result =>
            {
                //Do nothing
            });
        }
        
        
    }

    /// <summary>
    /// Expects the sender to be a Frame whose BindingContext is the category.
    /// </summary>
    private async void OnItemTapped(object sender, EventArgs e)
    {
        if(!blnCategoryTapped && !blnWatchAdClicked)
        {
            blnCategoryTapped = true;
            var tappedItem = sender as Frame;

            var selectedItem = tappedItem.BindingContext as JamesBondFanQuiz.Models.QuizCategory;

            if (selectedItem != null)
            {
                if (selectedItem.Completed == 1)
                {
                    // Completed categories are replayed free, so no coin is charged and the token
                    // is empty.
                    await Navigation.PushAsync(new QuizPage(2, selectedItem.Id, 0, true, false, ""));
                    blnCategoryTapped = false;
                    // After the push, the page just below the top is this page; removing it makes
                    // going back from the quiz skip the category list.
                    Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                }
                else
                {
                    // If ChargeCoin fails, it has already shown an alert and nothing navigates.
                    if (MainPage.objUser.Coins > 0)
                    {
                        bool blnCharged = await ChargeCoin(1, selectedItem.Id);

                        if (blnCharged)
                        {
                            await Navigation.PushAsync(new QuizPage(2, selectedItem.Id, 0, false, false, strCoinToken));
                            blnCategoryTapped = false;
                            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                        }
                    }
                    else
                    {
                        bool answer = await DisplayAlert("Watch Advert?", "Each category quiz costs 1 gold sovereign to play. Would you like to watch an ad to earn 1 gold sovereign?", "Watch Ad", "No Thanks");

                        if (answer)
                        {
                            WatchAd();
                        }
                    }
                }
            }

            // Reached after every path, including a declined ad offer, so the next tap is
            // accepted.
            blnCategoryTapped = false;
        }
    }

    /// <summary>
    /// The reply is comma separated, with "0,message" meaning failure. Otherwise the second field
    /// is the new balance and the third the token, so "1,4,abc" sets Coins to 4 and the token to
    /// "abc". An empty reply returns false with no alert.
    /// </summary>
    private async Task<bool> ChargeCoin(int amount = 1, int category = 0)
    {
        string url;
        string resultString;
        string[] arrayString;

        try
        {
            url = MainPage.strWebsite + "charge-coin.php?session=" + MainPage.objUser.SessionID + "&amount=" + amount + "&category=" + category;

            resultString = await client.GetStringAsync(url);

            if (resultString != "")
            {
                var arrayStringComma = new[] { "," };
                arrayString = resultString.Split(arrayStringComma, StringSplitOptions.None);

                if (arrayString[0] == "0")
                {
                    await DisplayAlert("Error", arrayString[1], "OK");
                    return false;
                }
                else
                {
                    MainPage.objUser.Coins = Convert.ToInt64(arrayString[1]);
                    strCoinToken = arrayString[2];

                    using (var conn = new SQLite.SQLiteConnection(MainPage.strDBCompletePath, true))
                    {
                        // Keeps the local UserAccount row with Id 1 in step with the server
                        // balance.
                        conn.Query<JamesBondFanQuiz.Models.UserAccount>("update UserAccount set Coins = ? where Id=1", MainPage.objUser.Coins);
                    }
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
        catch (System.IO.IOException ioex)
        {
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            return false;
        }
        catch (System.Net.WebException webex)
        {
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            return false;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "There was an unknown error.", "OK");
            return false;
        }
    }

    private void BtnWatchAd_Clicked(object sender, EventArgs e)
    {
        WatchAd();
    }

    /// <summary>
    /// The timeout starts and the button is disabled before the request. This method only fetches a
    /// reward key and starts loading the ad, so the button stays disabled until
    /// RefreshUIAfterAdCall or the timer runs.
    /// </summary>
    private async void WatchAd()
    {
        StartAdTimeout();
        EnableWatchAdButton(false);
        string url;
        string resultString;
        string[] arrayString;

        try
        {
            url = MainPage.strWebsite + "get-reward-key.php?session=" + MainPage.objUser.SessionID;

            resultString = await client.GetStringAsync(url);

            if (resultString != "")
            {
                var arrayStringComma = new[] { "," };
                arrayString = resultString.Split(arrayStringComma, StringSplitOptions.None);

                if (arrayString[0] == "0")
                {

                    // This return, like an empty reply, leaves the button disabled, and only the
                    // five-second timeout re-enables it.
                    await DisplayAlert("Error", arrayString[1], "OK");
                    return;
                }
                else
                {
                    MainPage.strRewardKey = arrayString[1];

                    if (MainPage.strRewardKey.Length > 0)
                    {
                        var options = new MTRewardedAdOptions
                        {
                            UserId = MainPage.objUser.SessionID,
                            CustomData = MainPage.strRewardKey
                        };

                        // The session ID goes as the user id and the reward key as custom data
                        // with the ad request.
                        CrossMauiMTAdmob.Current.LoadRewarded(MainPage.strRewardedAdID, options);
                    }
                    else
                    {
                        await DisplayAlert("Error", "Reward key missing", "OK");
                    }
                }
            }
        }
        catch(System.IO.IOException ioex)
        {
            // On an exception the button is re-enabled at once, and the pending timer later
            // repeats the same enable.
            EnableWatchAdButton(true);
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
        }
        catch (System.Net.WebException webex)
        {
            EnableWatchAdButton(true);
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
        }
        catch (Exception ex)
        {
            EnableWatchAdButton(true);
            await DisplayAlert("Error", "There was an unknown error.", "OK");
        }
    }
}
