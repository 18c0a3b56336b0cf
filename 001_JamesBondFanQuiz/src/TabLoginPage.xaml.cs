/*
 * Runs a login screen that pre-fills its fields from a locally remembered account, signs in
 * against a web script and stores the returned account in SQLite. On appearing, it subscribes to
 * connectivity changes, shows or hides an offline label, and reads the remembered row. Submitting
 * first checks that both fields are filled and the network check passes, then sends the
 * credentials as a query string. The server answers with comma-separated text: a status flag
 * first, then either a message or the account fields. On success, the stored row is replaced and
 * the top page is popped from the navigation stack; the forgot-password button follows the same
 * validate, check, request and parse path against a reset script.
 */
using System;
using System.Linq;
using JamesBondFanQuiz.Models;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;

namespace JamesBondFanQuiz
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabLoginPage : ContentPage
    {
        /// <summary>
        /// One client serves both the login and reset requests for the life of the page.
        /// </summary>
        HttpClient client = new HttpClient();
        /// <summary>
        /// Filled only by a successful login and then written to the local database as the stored
        /// account row.
        /// </summary>
        UserAccount objUser = new UserAccount();

        public TabLoginPage()
        {
            InitializeComponent();

        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This is removed again in OnDisappearing, so repeated appearances do not stack up
            // handlers.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            CheckConnection();
            SQLite.SQLiteConnection db = new SQLite.SQLiteConnection(MainPage.strDBCompletePath);
            // Creating the table before querying lets the read work on a first launch, when the
            // table does not exist yet.
            db.CreateTable<UserAccount>();
            // Only a row with Id 1 and Remember set to 1 pre-fills the fields; with no such row,
            // the fields keep their current text.
            List<UserAccount> lstUser = db.Query<UserAccount>("select * from UserAccount where Id=1 and Remember=1");
            db.Close();
            if (lstUser.Count() > 0)
            {
                txtEmail.Text = lstUser[0].Email;
                txtPassword.Text = lstUser[0].Password;
                chkRememberLoginDetails.IsChecked = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        /// <summary>
        /// Fades the offline label to opacity 0 when the check passes and to 1 otherwise, over 250
        /// ms; the empty continuation means the fade is not awaited.
        /// </summary>
        private void CheckConnection()
        {
            if(MainPage.objNetConnection.CheckNetConnection()==true)
            {
                lblConnection.FadeTo(0, 250, Easing.Linear).ContinueWith((result) => { });
                
            }
            else
            {
                lblConnection.FadeTo(1, 250, Easing.Linear).ContinueWith((result) => { });
            }
            
        }

        /// <summary>
        /// Messages accumulate, so two empty fields are reported together, one per line. When the
        /// network check fails, nothing is sent and no message is set here; the offline label is
        /// the only cue.
        /// </summary>
        async void BtnSubmitLogin_Clicked(System.Object sender, System.EventArgs e)
        {
            string strErrorMessages = "";

            if (string.IsNullOrWhiteSpace(txtEmail.Text) == true)
            {
                strErrorMessages += "E-mail Address is empty\r\n";
            }

            if (string.IsNullOrWhiteSpace(txtPassword.Text) == true)
            {
                strErrorMessages += "Password is empty\r\n";
            }

            if(strErrorMessages!="")
            {
                lblErrorMessages.Text = strErrorMessages;
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                if(MainPage.objNetConnection.CheckNetConnection()==true)
                {
                    await SendLoginDetails();
                }
                
            }
        }

        async System.Threading.Tasks.Task SendLoginDetails()
        {
            try
            {
                // Escaping keeps characters such as & or + in the email or password from splitting
                // the query string.
                string url = MainPage.strWebsite + "login.php?username=" + Uri.EscapeDataString(txtEmail.Text) + "&password=" + Uri.EscapeDataString(txtPassword.Text);

                var responseAPI = await client.GetStringAsync(url);

                string[] split = { "," };

                // Splitting is on every comma and keeps empty entries. A reply like "0,Wrong
                // password" shows "Wrong password", while status 1 expects display name, email,
                // session id, newsletter flag, XP, streak and streak expiry at indexes 1 to 7.
                var output = responseAPI.Split(split, StringSplitOptions.None).ToList();

                if (output[0] != "1")
                {
                    lblErrorMessages.Text = output[1];
                    lblErrorMessages.IsVisible = true;
                }
                else
                {

                    objUser.Id = 1;
                    objUser.DisplayName = output[1];
                    objUser.Email = output[2];
                    objUser.LoggedIn = 1;
                    objUser.SessionID = output[3];
                    // Non-numeric text or a reply with too few fields throws here or above, and
                    // the last catch reports it as a server error.
                    objUser.Newsletter = Convert.ToInt16(output[4]);
                    objUser.XP = Convert.ToInt64(output[5]);
                    objUser.Streak = Convert.ToInt64(output[6]);
                    objUser.StreakExpiryDateTime = objUser.ConvertStreakExpiry(output[7]);

                    // Without remember, Remember is 0 and the password is blanked, so
                    // OnAppearing's query will not pre-fill from this row.
                    if (chkRememberLoginDetails.IsChecked == true)
                    {
                        objUser.Password = txtPassword.Text;
                        objUser.Remember = 1;
                    }
                    else
                    {
                        objUser.Remember = 0;
                        objUser.Password = "";
                        txtEmail.Text = "";
                        txtPassword.Text = "";
                    }

                    SQLite.SQLiteConnection db = new SQLite.SQLiteConnection(MainPage.strDBCompletePath);
                    db.CreateTable<UserAccount>();
                    // Deleting before inserting replaces the earlier stored row with the freshly
                    // filled one.
                    db.Delete(objUser);
                    db.Insert(objUser);
                    db.Close();

                    // Pops whichever page is on top of the stack, returning to the page beneath
                    // it.
                    Navigation.RemovePage(Navigation.NavigationStack[(Navigation.NavigationStack.Count - 1)]);
                }
            }
            catch (IOException ex)
            {
                // Other failures, including bad parsing, skip these two handlers and reach the
                // generic error alert.
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");

            }
            catch (WebException ex)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
            }
        }

        /// <summary>
        /// Keeps the offline label current while the page is shown.
        /// </summary>
        void Connectivity_ConnectivityChanged(System.Object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }

        /// <summary>
        /// Any edit hides and clears the last validation or server message.
        /// </summary>
        void HandleTextField_Changed(System.Object sender, System.EventArgs e)
        {
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";
        }

        /// <summary>
        /// Only the email is required here; when the network check fails, the request is skipped
        /// silently.
        /// </summary>
        async void BtnForgotPassword_Clicked(System.Object sender, System.EventArgs e)
        {
            string strErrorMessages = "";

            if (string.IsNullOrWhiteSpace(txtEmail.Text) == true)
            {
                strErrorMessages += "E-mail Address is empty\r\n";
            }

            if (strErrorMessages != "")
            {
                lblErrorMessages.Text = strErrorMessages;
                lblErrorMessages.IsVisible = true;
            }
            else
            {
                if (MainPage.objNetConnection.CheckNetConnection() == true)
                {
                    await RequestResetPassword();
                }

            }
        }

        async System.Threading.Tasks.Task RequestResetPassword()
        {
            try
            {
                string url = MainPage.strWebsite + "request-password-reset.php?email=" + Uri.EscapeDataString(txtEmail.Text);

                var responseAPI = await client.GetStringAsync(url);

                string[] split = { "," };

                var output = responseAPI.Split(split, StringSplitOptions.None).ToList();

                // The reply uses the same status-then-message layout as login; on success, only a
                // confirmation alert is shown and the fields stay as they are.
                if (output[0] != "1")
                {
                    lblErrorMessages.Text = output[1];
                    lblErrorMessages.IsVisible = true;
                }
                else
                {
                    await DisplayAlert("Password Reset Link Sent", "A password reset link has been e-mailed to you. ", "OK");
                }
            }
            catch (IOException ex)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");

            }
            catch (WebException ex)
            {
                await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
            }
        }
    }
}
