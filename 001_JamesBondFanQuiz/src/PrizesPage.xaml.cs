/*
 * Shows the user's diamond and gold bullion counts from the shared MainPage.objUser, and lets the
 * user claim an e-book or exchange bullion for a diamond through the server. Both server calls put
 * the session ID in the URL's query string and read a comma-separated reply: a first field of "0"
 * means an error, with the message in the second field; otherwise the later fields carry the new
 * balances. On success the new counts are written to objUser, saved to the local SQLite
 * UserAccount row with Id 1, and shown in the labels. Network exceptions bring up an offline
 * alert, and any other exception brings up a generic error.
 */
using SQLite;
using JamesBondFanQuiz.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using System.Net;
using System.Net.Http;

namespace JamesBondFanQuiz
{
    public partial class PrizesPage : ContentPage
    {
        /// <summary>
        /// One client, held by this page instance, serves both server calls.
        /// </summary>
        HttpClient client = new HttpClient();

        public PrizesPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every appearance, so the labels and buttons match counts changed elsewhere since
        /// the last visit. The claim button needs at least 5 diamonds and the exchange button at
        /// least 100 bullion; with 4 diamonds the claim button is hidden.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            LblDiamonds.Text = "Diamonds: " + MainPage.objUser.PrizeTokens.ToString();
            LblIngots.Text = "Gold Bullion: " + MainPage.objUser.Ingots.ToString();
            if (MainPage.objUser.PrizeTokens >= 5)
            {
                BtnPurchaseJBQEbook.IsVisible = true;
            }
            else
                BtnPurchaseJBQEbook.IsVisible = false;

            if (MainPage.objUser.Ingots >= 100)
            {
                BtnExchangeIngots.IsVisible = true;
            }
            else
            {
                BtnExchangeIngots.IsVisible = false;
            }

        }

        /// <summary>
        /// Nothing is sent unless the user taps Claim after checking the e-mail address held on
        /// objUser; Cancel leaves everything unchanged.
        /// </summary>
        private async void BtnPurchaseJBQEbook_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Confirm your e-mail address", "Please confirm that you would like us to send your e-book to the following e-mail address: \n\n" + MainPage.objUser.Email + "\n\nIf this is not the correct address, tap cancel, change your e-mail address under your account profile, then return here to claim your prize. \n\nOnce your eligibility has been verified, we'll e-mail you your prize. ", "Claim", "Cancel"))
            {
                await VerifyPrize("1");
            }
        }

        /// <summary>
        /// Asks the server to verify the prize for this session. A reply of "1,3" sets the diamonds
        /// to 3, and "0,text" shows text as an error. Any other first field, or an empty reply,
        /// changes nothing and shows no message.
        /// </summary>
        private async Task VerifyPrize(string strPrizeID)
        {
            try
            {
                string strURL = MainPage.strWebsite + "verify-prize.php?session=" + MainPage.objUser.SessionID + "&prize=" + strPrizeID;
                var strResponse = await client.GetStringAsync(strURL);

                if (strResponse != "")
                {
                    String[] stringSeparators = new String[] { "," };
                    // StringSplitOptions.None keeps empty fields, so each index stays at the
                    // position the server wrote it.
                    List<string> strResponseList = strResponse.Split(stringSeparators, StringSplitOptions.None).ToList();
                    if (strResponseList[0] == "0")
                    {
                        await DisplayAlert("Error", strResponseList[1], "OK");
                        return;
                    }//end if strResponseList[0] == 0
                    else if (strResponseList[0] == "1")
                    {
                        // The server's count replaces the local one instead of being subtracted
                        // from it: 7 diamonds and a reply of "1,2" leave 2. A non-numeric field
                        // throws FormatException, which lands in the generic catch.
                        MainPage.objUser.PrizeTokens = System.Convert.ToInt64(strResponseList[1]);
                        using (SQLiteConnection conn = new SQLiteConnection(MainPage.strDBCompletePath))
                        {
                            // Makes sure the UserAccount table exists before the update runs
                            // against it.
                            conn.CreateTable<UserAccount>();
                            // Only the row with Id 1 is updated; the ? placeholder is bound to the
                            // new count.
                            conn.Query<UserAccount>("update UserAccount set PrizeTokens = ? where Id=1", MainPage.objUser.PrizeTokens);
                        }
                        LblDiamonds.Text = "Diamonds: " + MainPage.objUser.PrizeTokens.ToString();
                    }//end if strResponseList[0] == 1
                }//end if strResponse != ""
            }//end try
            catch (System.IO.IOException excp)
            {
                // IOException, WebException and HttpRequestException all count as being offline;
                // they must come before the general Exception catch, or they would never be
                // reached.
                await DisplayAlert("No Connection", "You are offline. To claim a prize, please retry when you have an Internet connection.", "OK");
            }
            catch (WebException excp)
            {
                await DisplayAlert("No Connection", "You are offline. To claim a prize, please retry when you have an Internet connection.", "OK");
            }
            catch (HttpRequestException excp)
            {
                await DisplayAlert("No Connection", "You are offline. To claim a prize, please retry when you have an Internet connection.", "OK");
            }
            catch (Exception excp)
            {
                await DisplayAlert("Error", "There was an unknown error.", "OK");
            }
        }//end function VerifyPrize

        /// <summary>
        /// Sends only the session ID, and the server decides the new balances. The LoggedIn check
        /// runs only after a reply that is not an error; if it fails, no local value is changed.
        /// </summary>
        private async void BtnExchangeIngots_Clicked(object sender, EventArgs e)
        {
            try
            {
                string strURL = MainPage.strWebsite + "exchange-bullion.php?session=" + MainPage.objUser.SessionID;
                var strResponse = await client.GetStringAsync(strURL);

                if (strResponse != "")
                {
                    String[] stringSeparators = new String[] { "," };
                    // Any first field other than "0" counts as success, and then three fields are
                    // read: bullion, then diamonds, so "1,150,4" gives 150 bullion and 4 diamonds.
                    List<string> strResponseList = strResponse.Split(stringSeparators, StringSplitOptions.None).ToList();
                    if (strResponseList[0] == "0")
                    {
                        await DisplayAlert("Error", strResponseList[1], "OK");
                        return;
                    }//end if strResponseList[0] == 0
                    else
                    {
                        if (MainPage.objUser.LoggedIn == 1)
                        {
                            MainPage.objUser.Ingots = System.Convert.ToInt64(strResponseList[1]);
                            MainPage.objUser.PrizeTokens = System.Convert.ToInt64(strResponseList[2]);
                            using (SQLiteConnection conn = new SQLiteConnection(MainPage.strDBCompletePath))
                            {
                                conn.CreateTable<UserAccount>();
                                // Both counts are written in one statement, so the stored row gets
                                // the two new values together.
                                conn.Query<UserAccount>("update UserAccount set Ingots=?, PrizeTokens=? where Id=1;", MainPage.objUser.Ingots, MainPage.objUser.PrizeTokens);
                            }
                            LblIngots.Text = "Gold Bullion: " + MainPage.objUser.Ingots.ToString();
                            LblDiamonds.Text = "Diamonds: " + MainPage.objUser.PrizeTokens.ToString();
                            // Visibility is checked again against the new count: 150 bullion keeps
                            // the button, and 50 hides it.
                            if (MainPage.objUser.Ingots >= 100)
                            {
                                BtnExchangeIngots.IsVisible = true;
                            }
                            else
                            {
                                BtnExchangeIngots.IsVisible = false;
                            }
                            // The message text is fixed and does not depend on the numbers the
                            // server returned.
                            await DisplayAlert("Diamond Added", "You have exchanged 100 Gold Bullion for 1 diamond. ", "OK");
                        }//end if MainPage.objUser.LoggedIn == 1
                        else
                        {
                            await DisplayAlert("Error", "You need to be logged in to exchange gold bullion. ", "OK");
                        }//end else if loggedin != 1 
                    }//end else if strResponseList[0] != 0
                }//end if strResponse != ""
            }//end try
            catch (System.IO.IOException excp)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (WebException excp)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (HttpRequestException excp)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (Exception excp)
            {
                await DisplayAlert("Error", "There was an unknown error.", "OK");
            }
        }//end function BtnExchangeIngots_Clicked

    }//end class
}//end namespace
