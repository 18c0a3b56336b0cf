/*
 * Sells consumable streak freezes in four pack sizes through the in-app billing plugin and keeps
 * the user's freeze count in step with a web endpoint and a local SQLite database. On appearing,
 * the page loads the local user row with Id 1, disables buy buttons that have a locally recorded
 * pending purchase, shows the current freeze count and then fills the button captions with store
 * prices. Each buy button runs PurchaseItem, which records the purchase locally, consumes
 * completed ones and reports the token through CheckPurchaseToken. The server's reply sets the
 * freeze count in MainPage.objUser, in the database and on the label. PurchaseItem reads the
 * session ID from lstUsers, so it relies on OnAppearing having loaded that row.
 */
using Microsoft.Maui.Networking;
using Plugin.InAppBilling;
using SQLite;
using System.Linq;
using System.Net;

namespace JamesBondFanQuiz;

public partial class PurchaseStreakFreezePage : ContentPage
{
    HttpClient client = new HttpClient();
    /// <summary>
    /// Filled by OnAppearing with the row whose Id is 1. If no such row exists, PurchaseItem's
    /// lstUsers[0] throws, and its general catch shows the error alert and returns false.
    /// </summary>
    List<Models.UserAccount> lstUsers = new List<Models.UserAccount>();

    public PurchaseStreakFreezePage()
	{
		InitializeComponent();
        
    }

    /// <summary>
    /// The buttons are locked and the label is set before the awaited price lookup, so the page is
    /// usable while the store responds; the captions change later only if GetProductPrice succeeds.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        using (SQLiteConnection _conn = new SQLiteConnection(MainPage.strDBCompletePath))
        {
            // CreateTable makes the table if it is missing, so the select does not fail on a fresh
            // database file.
            _conn.CreateTable<Models.UserAccount>();
            lstUsers = _conn.Query<Models.UserAccount>("select * from UserAccount where Id=1");
        }

        LockPurchaseButtons();
        LblStreakFreezes.Text = "Streak Freezes: " + MainPage.objUser.StreakFreezeRemaining.ToString();

        await GetProductPrice();
    }

    /// <summary>
    /// Starts with every button enabled and clears only those whose product has a Pending row.
    /// Example: Pending rows for streak_freeze_3 and streak_freeze_10 disable only the 3-day and
    /// 10-day buttons. All four buttons are reassigned on every call, so a product with no Pending
    /// row is enabled again. Unknown product IDs match no case and change nothing.
    /// </summary>
    void LockPurchaseButtons()
    {
        // see if purchase in pending state

        bool b1 = true, b3 = true, b5 = true, b10 = true;

        using (SQLiteConnection _conn = new SQLiteConnection(MainPage.strDBCompletePath))
        {
            _conn.CreateTable<Models.Purchase>();

            var data2 = _conn.Query<Models.Purchase>("select * from Purchase where PurchaseState = 'Pending'");
            if (data2.Count() > 0)
            {
                foreach (var p in data2)
                {
                    if (p.PurchaseState == "Pending")
                    {
                        switch (p.ProductID)
                        {
                            case "streak_freeze_1":
                                b1 = false;
                                break;
                            case "streak_freeze_3":
                                b3 = false;
                                break;
                            case "streak_freeze_5":
                                b5 = false;
                                break;
                            case "streak_freeze_10":
                                b10 = false;
                                break;
                        } 
                    }
                }
            }
        }

        BtnPurchase1DayFreeze.IsEnabled = b1;
        BtnPurchase3DayFreeze.IsEnabled = b3;
        BtnPurchase5DayFreeze.IsEnabled = b5;
        BtnPurchase10DayFreeze.IsEnabled = b10;

    }

    /// <summary>
    /// The four handlers differ only in product ID; each closes the page only when PurchaseItem
    /// returns true.
    /// </summary>
    private async void BtnPurchase1DayFreeze_Clicked(object sender, EventArgs e)
    {
        bool b = await PurchaseItem("streak_freeze_1");

        if (b)
        {
            await Navigation.PopAsync();
        }

    }

    private async void BtnPurchase3DayFreeze_Clicked(object sender, EventArgs e)
    {
        bool b = await PurchaseItem("streak_freeze_3");

        if (b)
        {
            await Navigation.PopAsync();
        }

    }

    private async void BtnPurchase5DayFreeze_Clicked(object sender, EventArgs e)
    {
        bool b = await PurchaseItem("streak_freeze_5");

        if (b)
        {
            await Navigation.PopAsync();
        }

    }

    private async void BtnPurchase10DayFreeze_Clicked(object sender, EventArgs e)
    {
        bool b = await PurchaseItem("streak_freeze_10");

        if (b)
        {
            await Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Returns false when billing cannot connect, when the plugin returns null or when an exception
    /// is caught. Any other non-null result returns true, including the Purchased case where
    /// consumption reports false; in that case neither the server check nor the alert runs.
    /// </summary>
    public async Task<bool> PurchaseItem(string productId)
    {


        var billing = CrossInAppBilling.Current;

        try
        {
            
            var connected = await billing.ConnectAsync();
            if (!connected)
            {

                return false;
            }


            //try purchase (this will trigger Google Play to show purchase dialog)
            var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchaseConsumable);





            //possibility that a null came through.
            if (purchase == null)
            {
                //did not purchase
                return false;
            }
            else if (purchase.State == PurchaseState.Purchased)
            {
                // The local Purchased row is written before consuming, so the transaction is on
                // record even if the consume call fails or throws.
                using (SQLiteConnection _conn = new SQLiteConnection(MainPage.strDBCompletePath))
                {
                    _conn.CreateTable<Models.Purchase>();


                    string strSQL = "insert into Purchase (ProductID, Token, TransactionID, PurchaseState, PurchaseDate) values (?, ?, ?, 'Purchased', ?)";
                    // Query is used to run the insert; the UTC transaction time is stored as text
                    // in "yyyy-MM-dd HH:mm:ss" form.
                    _conn.Query<Models.Purchase>(strSQL, purchase.ProductId, purchase.PurchaseToken, purchase.TransactionIdentifier, purchase.TransactionDateUtc.ToString("yyyy-MM-dd HH:mm:ss"));

                }




                //consume purchase
                var 
                isConsumed = await CrossInAppBilling.Current.ConsumePurchaseAsync(purchase.ProductId, purchase.TransactionIdentifier);

                if (isConsumed)
                {
                    // The server is contacted only after a successful consume; its reply, not a
                    // local increment, sets the new freeze count.
                    await CheckPurchaseToken(purchase.PurchaseToken, purchase.ProductId, lstUsers[0].SessionID);
                    await DisplayAlert("Purchase Complete", "Your streak freeze has been credited to your account", "OK");
                }
                

            }
            else if (purchase.State == PurchaseState.PaymentPending)
            {
                // For a pending payment the token goes to the server first, then a Pending row is
                // stored. The following LockPurchaseButtons call then disables this product's
                // button until that row stops being Pending.
                await CheckPurchaseToken(purchase.PurchaseToken, purchase.ProductId, lstUsers[0].SessionID);

                using (SQLiteConnection _conn = new SQLiteConnection(MainPage.strDBCompletePath))
                {
                    _conn.CreateTable<Models.Purchase>();


                    string strSQL = "insert into Purchase (ProductID, Token, TransactionID, PurchaseState, PurchaseDate) values (?, ?, ?, 'Pending', ?)";
                    _conn.Query<Models.Purchase>(strSQL, purchase.ProductId, purchase.PurchaseToken, purchase.TransactionIdentifier, purchase.TransactionDateUtc.ToString("yyyy-MM-dd HH:mm:ss"));

                }

                await DisplayAlert("Payment Pending", "Your streak freeze will be credited to your account when your payment completes", "OK");
                LockPurchaseButtons();
            }


            //return true for success
            return true;

        }
        catch (InAppBillingPurchaseException ex)
        {
            // Purchase exceptions from the plugin return false without an alert.
            return false;
        }
        catch (Exception ex)
        {
            //something else happened
            await DisplayAlert("Error", "No response from Google Play server. You won't be charged, but you might get an Order Receipt from them. If you do, you can ignore this and they will cancel the order automatically and send you confirmation shortly. ", "OK");

            // Any other failure shows the alert and returns false; the finally block still
            // disconnects from billing.
            return false;
        }
        finally
        {
            //disconnect from billing service
            await billing.DisconnectAsync();
        }

    }

    /// <summary>
    /// Sends a GET with product, token and session as query parameters and expects "code,text".
    /// Example: a reply of "1,4" sets StreakFreezeRemaining to 4, saves it to the row with Id 1 and
    /// shows "Streak Freezes: 4". "0,message" shows the message. An empty reply or any other code
    /// changes nothing.
    /// </summary>
    async Task CheckPurchaseToken(string strToken, string strProductID, string strSessionID)
    {
        try
        {
            var strData = MainPage.strWebsite + "verify-item-purchased.php?product=" + strProductID + "&token=" + strToken + "&user=" + strSessionID;
            var data = await client.GetStringAsync(strData);

            if (data != "")
            {
                string[] separators = { "," };

                List<string> lstResult = data.Split(separators, StringSplitOptions.None).ToList();

                // A reply without a comma leaves lstResult with one element, so reading
                // lstResult[1] throws and ends in the "unknown error" alert.
                if (lstResult[0] == "0")
                {
                    await DisplayAlert("Error", lstResult[1], "OK");
                    return;

                }
                else if (lstResult[0] == "1")
                {

                    var strFreezeRemaining = lstResult[1];
                    // A count that is not numeric makes Convert.ToInt32 throw a FormatException,
                    // caught by the general handler below.
                    MainPage.objUser.StreakFreezeRemaining = Convert.ToInt32(strFreezeRemaining);

                    using (SQLiteConnection _conn = new SQLiteConnection(MainPage.strDBCompletePath))
                    {


                        _conn.CreateTable<Models.UserAccount>();

                        // This runs before the label update, so the stored count and the displayed
                        // count match after a successful reply.
                        var data2 = _conn.Query<Models.UserAccount>("update UserAccount set StreakFreezeRemaining = ? where Id=1", MainPage.objUser.StreakFreezeRemaining);

                    }

                    LblStreakFreezes.Text = "Streak Freezes: " + MainPage.objUser.StreakFreezeRemaining.ToString();
                }

            }


        }
        catch (IOException ex)
        {
            // IOException and WebException show the same offline message; any other exception
            // gives the generic error.
            await DisplayAlert("No Connection", "You are offline. To submit your score, please retry when you have an Internet connection.", "OK");
        }
        catch (WebException ex)
        {

            await DisplayAlert("No Connection", "You are offline. To submit your score, please retry when you have an Internet connection.", "OK");

        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "There was an unknown error.", "OK");
        }

    }


    /// <summary>
    /// Asks the store for all four product IDs and shows each localized price on its button.
    /// Products the store does not return leave their caption unchanged. Returns false when billing
    /// is unsupported, cannot connect or throws; the captions are not touched in those cases.
    /// </summary>
    public async Task<bool> GetProductPrice()
    {
        var productIds = new string[] { "streak_freeze_1", "streak_freeze_3", "streak_freeze_5", "streak_freeze_10" };


        if (!CrossInAppBilling.IsSupported)
            return false;

        var billing = CrossInAppBilling.Current;

        try
        {
            var connected = await billing.ConnectAsync();

            if (!connected)
            {
                //Couldn't connect to billing, could be offline
                return false;
            }

            var items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds);

            foreach (var p in items)
            {
                if (p.ProductId == "streak_freeze_1")
                {
                    this.BtnPurchase1DayFreeze.Text = "Buy for " + p.LocalizedPrice;
                }
                else if (p.ProductId == "streak_freeze_3")
                {
                    this.BtnPurchase3DayFreeze.Text = "Buy for " + p.LocalizedPrice;
                }
                else if (p.ProductId == "streak_freeze_5")
                {
                    this.BtnPurchase5DayFreeze.Text = "Buy for " + p.LocalizedPrice;
                }
                else if (p.ProductId == "streak_freeze_10")
                {
                    this.BtnPurchase10DayFreeze.Text = "Buy for " + p.LocalizedPrice;
                }
            }
                
            return true;
        }
        catch (InAppBillingPurchaseException ex)
        {
            return false;
        }
        catch (Exception ex)
        {
            return false;
        }
        finally
        {
            // Disconnects on every path after the connection attempt, including the early return
            // when not connected.
            await billing.DisconnectAsync();
        }
    }
}
