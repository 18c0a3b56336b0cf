/*
 * Handles the account-registration page: it checks the form fields locally, sends the details to
 * the server's create_user.php endpoint, and stores the returned account in the local SQLite
 * database. While the page is showing, it listens for connectivity changes and fades an offline
 * label in or out. A submit click runs validation first, and only when no messages were collected
 * and the network is up does it send the request. The server replies with comma-separated text,
 * which is why commas are rejected in every field.
 */
using JamesBondFanQuiz.Models;
using System;
using System.Linq;
using System.Net.Http;
using SQLite;

namespace JamesBondFanQuiz
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabRegisterPage : ContentPage
    {
        /// <summary>
        /// One client per page instance, reused by every submission from this page.
        /// </summary>
        private HttpClient client = new HttpClient();

        public TabRegisterPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This pairs with the unsubscribe in OnDisappearing, so the handler runs only while
            // the page is visible and is not added twice when the page reappears.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            CheckConnection();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        private void CheckConnection()
        {
            // A connected device fades the warning label to opacity 0, and an offline one fades it
            // to 1, over 250 ms. The empty continuations let the fades run without being awaited.
            if (MainPage.objNetConnection.CheckNetConnection())
            {
                lblConnection.FadeTo(0, 250).ContinueWith(
                    result => { });
            }
            else
            {
                lblConnection.FadeTo(1, 250).ContinueWith(
                    result => { });
            }
        }

        async void BtnSubmitRegistration_Clicked(System.Object sender, System.EventArgs e)
        {
            // Messages add up, so every failed rule is shown together in the error label rather
            // than only the first one.
            string strMessage = "";

            if (String.IsNullOrWhiteSpace(txtEmail.Text)) strMessage += "E-mail Address is empty\r\n";
            else if (txtEmail.Text.Contains(",")) strMessage += "E-mail addresses cannot contain a comma\r\n";

            if (String.IsNullOrWhiteSpace(txtPassword.Text)) strMessage += "Password is empty\r\n";
            else
            {
                // Exactly 8 characters passes this check. For example, "secret12" passes length
                // but fails the uppercase rule.
                if (txtPassword.Text.Length < 8) strMessage += "Password length must be greater than 8 characters\r\n";
                if (!txtPassword.Text.Any(char.IsUpper))
                    strMessage += "Password must include at least 1 uppercase character\r\n";
                if (!txtPassword.Text.Any(char.IsDigit)) strMessage += "Password must include at least 1 number\r\n";
                if (txtPassword.Text.Contains(",")) strMessage += "Password must not contain a comma\r\n";
            }

            // This runs even when the password is empty, so a mismatch is reported alongside an
            // empty-password message.
            if (txtPassword.Text != txtRepeatPassword.Text) strMessage += "Passwords don't match\r\n";

            if (String.IsNullOrWhiteSpace(txtDisplayName.Text)) strMessage += "Display Name is empty\r\n";
            else if (txtDisplayName.Text.Contains(",")) strMessage += "Display Name must not contain a comma\r\n";

            if (strMessage != "")
            {
                lblErrorMessages.Text = strMessage;
                lblErrorMessages.IsVisible = true;
            }
            else if (MainPage.objNetConnection.CheckNetConnection()) await SendRegistrationDetails();
        }

        private async System.Threading.Tasks.Task SendRegistrationDetails()
        {
            // The server receives the newsletter choice as the text "0" or "1".
            var newsLetter = "0";

            if (ChkSendNewsLetter.IsChecked) newsLetter = "1";
            try
            {
                // Each free-text value is escaped so that characters such as & or spaces cannot
                // break the query string.
                var uri =
                    MainPage.strWebsite + "create_user.php?email=" + Uri.EscapeDataString(txtEmail.Text) + "&password=" +
                    Uri.EscapeDataString(txtPassword.Text) + "&displayname=" + Uri.EscapeDataString(txtDisplayName.Text) + "&newsletter=" + newsLetter;
                var content = await client.GetStringAsync(uri);

                // A reply like "1,msg,Name,Mail,S1,0" means success: index 2 is the display name,
                // 3 the email, 4 the session ID and 5 the newsletter flag. Any first field other
                // than "1" is a failure, and index 1 is shown as its message.
                var arrayResponse = content.Split(new[] {","}, StringSplitOptions.None).ToList();
                if (arrayResponse[0] == "1")
                {
                    var objUserData = new UserAccount
                    {
                        Id = 1,
                        Email = arrayResponse[3],
                        DisplayName = arrayResponse[2],
                        LoggedIn = 1,
                        SessionID = arrayResponse[4],
                        Newsletter = Convert.ToInt16(arrayResponse[5]),
                        XP = 0
                    };

                    if (chkRememberLoginDetails.IsChecked)
                    {
                        objUserData.Password = txtPassword.Text;
                        objUserData.Remember = 1;
                    }
                    else objUserData.Remember = 0;

                    // CreateTable lets the first registration work before the table exists.
                    // Deleting the row with the same key before Insert makes a new account replace
                    // the earlier record.
                    var _conn = new SQLiteConnection(MainPage.strDBCompletePath);
                    _conn.CreateTable<UserAccount>();
                    _conn.Delete(objUserData);
                    var intCount = _conn.Insert(objUserData);
                    _conn.Close();
                    if (intCount > 0)
                    {
                        await DisplayAlert("Account Created", "You are now logged in", "OK");
                        // After a successful insert, the page on top of the navigation stack is
                        // dropped.
                        Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
                    }
                    else { await DisplayAlert("Error", "Failed to login", "OK"); }
                }
                else
                {
                    lblErrorMessages.Text = arrayResponse[1];
                    lblErrorMessages.IsVisible = true;
                }
            }
            catch (System.IO.IOException ioex)
            {
                // Both I/O and web failures are treated as being offline. Any other exception
                // falls through to the general server error.
                await DisplayAlert("No Connection",
                    "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (System.Net.WebException wex)
            {
                await DisplayAlert("No Connection",
                    "You are offline. Please retry when you have an Internet connection.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
            }
        }

        private void ClearAllFields()
        {
            // Resets every input and both checkboxes to their empty state.
            txtEmail.Text = "";
            txtPassword.Text = "";
            txtRepeatPassword.Text = "";
            txtDisplayName.Text = "";
            chkRememberLoginDetails.IsChecked = false;
            ChkSendNewsLetter.IsChecked = false;
        }

        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckConnection();
        }

        private void HandleTextField_Changed(object sender, EventArgs e)
        {
            // Any edit to a field hides stale validation or server messages until the next submit.
            lblErrorMessages.IsVisible = false;
            lblErrorMessages.Text = "";
        }
    }
}
