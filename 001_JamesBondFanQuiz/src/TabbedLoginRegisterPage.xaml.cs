/*
 * Drives a two-tab login and registration page: each submit button validates its fields, then
 * calls a server endpoint over the shared HttpClient, whose reply is a comma-separated list. On
 * success it writes the account to the local SQLite UserAccount row with Id 1 and removes the page
 * from the navigation stack. A successful login also downloads the user's purchases and rebuilds
 * the local Purchase table. OnAppearing pre-fills saved credentials and starts listening for
 * connectivity changes, which fade an offline label on each tab in or out; OnDisappearing stops
 * listening. Validation and server errors appear in a label on the relevant tab, and network
 * failures in alerts.
 */
using JamesBondFanQuiz.Models;
using Microsoft.Maui.Networking;

namespace JamesBondFanQuiz;

public partial class TabbedLoginRegisterPage : TabbedPage
{
  /// <summary>
  /// One client serves every request on the page, so the User-Agent header set in
  /// RequestResetPassword stays on it for later login, registration and purchase calls.
  /// </summary>
  HttpClient client = new HttpClient();
  /// <summary>
  /// Replaced with a fresh Purchase for each record parsed in GetPurchases.
  /// </summary>
  Purchase objPurchase = new Purchase();

  public TabbedLoginRegisterPage()
	{
		InitializeComponent();
	}

  protected override void OnAppearing()
  {
    base.OnAppearing();
    // Handle the event
    Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
    // Sets the labels for the current state now, since the event only fires on later changes.
    CheckConnection();

    // Open SQLite connection and check if 'Remember Me' was tick on last login
    var db = new SQLite.SQLiteConnection(MainPage.strDBCompletePath);
    // CreateTable makes the table if it is absent, so the query below also works on a first run
    // against an empty database.
    db.CreateTable<UserAccount>();
    // Only the single account row, Id 1, counts, and only when Remember was stored as 1 at the
    // last login or registration.
    var query = db.Query<UserAccount>("select * from UserAccount where Id=1 and Remember=1");
    db.Close();

    if (query.Count() > 0)
    {
      // Display User Email and Password
      TxtLoginEmail.Text = query[0].Email;
      TxtLoginPassword.Text = query[0].Password;
      ChkLoginRememberLoginDetails.IsChecked = true;
    }
  }

  protected override void OnDisappearing()
  {
    base.OnDisappearing();

    Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
  }
/// <summary>
/// Both empty-field messages accumulate, one per line, so the user sees every problem at once. When
/// CheckNetConnection is false nothing is sent, and the faded-in connection label is the only
/// feedback.
/// </summary>
private async void BtnSubmitLogin_Clicked(object sender, EventArgs e)
    {
      string strMessage = "";
      // Check for errors
      if (String.IsNullOrWhiteSpace(TxtLoginEmail.Text))
      {
        strMessage = strMessage + "E-mail Address is empty" + "\r\n";
      }
      if (String.IsNullOrWhiteSpace(TxtLoginPassword.Text))
      {
        strMessage = strMessage + "Password is empty" + "\r\n";
      }
      if(strMessage != "")
      {
        LblLoginErrorMessages.Text = strMessage;
        LblLoginErrorMessages.IsVisible = true;
      }
      else
      {
        // No errors, so send login details to server
        if (MainPage.objNetConnection.CheckNetConnection())
        {
          await SendLoginDetails();
        }
      }
    }

    private async Task SendLoginDetails()
    {
      try
      {
        string strResult = await client.GetStringAsync(MainPage.strWebsite + "login-v2.php?username=" + Uri.EscapeDataString(TxtLoginEmail.Text) + "&password=" + Uri.EscapeDataString(TxtLoginPassword.Text));
        List<string> listResult = strResult.Split(",").ToList();
        // Result[0]==1 indicates login succesful
        // Otherwise Result[1] contains an error message
        if(listResult[0] == "1")
        {
          MainPage.objUser.Id = 1;
          MainPage.objUser.DisplayName= listResult[1];
          MainPage.objUser.Email = listResult[2];
          MainPage.objUser.LoggedIn= 1;
          MainPage.objUser.SessionID = listResult[3];
          MainPage.objUser.Newsletter=Convert.ToInt16(listResult[4]);
          MainPage.objUser.XP=Convert.ToInt64(listResult[5]);
          MainPage.objUser.Streak = Convert.ToInt64(listResult[6]);
          MainPage.objUser.DateStreakExpiredMessageShown = "";
          MainPage.objUser.StreakExpiryDateTime=MainPage.objUser.ConvertStreakExpiry(listResult[7]);
          MainPage.objUser.StreakFreezeRemaining=Convert.ToInt16(listResult[8]);
          MainPage.objUser.Coins=Convert.ToInt64(listResult[9]);
          MainPage.objUser.PrizeTokens=Convert.ToInt64(listResult[10]);
          // An empty league field means there is no league entry, so the value is never passed to
          // the converter.
          if (listResult[11] == "")
          {
            MainPage.objUser.LeagueEntryExpiryDateTime = "";
          }
          else
          {
            MainPage.objUser.LeagueEntryExpiryDateTime = MainPage.objUser.ConvertLeagueEntryExpiry(listResult[11]);
          }
          MainPage.objUser.Ingots=Convert.ToInt64(listResult[12]);
          // Only a ticked box keeps the password for OnAppearing to fill in later; otherwise the
          // stored password is blanked and both login fields are cleared.
          if (ChkLoginRememberLoginDetails.IsChecked == true)
          {
            MainPage.objUser.Password = TxtLoginPassword.Text;
            MainPage.objUser.Remember = 1;
          }
          else
          {
            MainPage.objUser.Remember = 0;
            MainPage.objUser.Password = "";
            TxtLoginEmail.Text = "";
            TxtLoginPassword.Text = "";
          }
          // Update local SQLite database
          var db = new SQLite.SQLiteConnection(MainPage.strDBCompletePath);
          db.CreateTable<UserAccount>();
          // Deleting objUser before inserting it replaces the stored row for this account instead
          // of leaving the old copy beside the new one.
          db.Delete(MainPage.objUser);
          db.Insert(MainPage.objUser);
          db.Close();
          // Get any purchases
          await GetPurchases();
          // Return to the previous page
          Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count-1]);
        }
        else
        {
          // On failure the second field carries the server's message, which is shown in the login
          // tab's label.
          LblLoginErrorMessages.Text = listResult[1];
          LblLoginErrorMessages.IsVisible = true;
        }
      }
      catch(IOException)
      {
        // IO and web failures are treated as being offline; any other exception, including a
        // malformed reply that fails to index or convert, falls through to the general catch
        // below.
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch(System.Net.WebException)
      {
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch(Exception)
      {
        await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
      }
    }

    /// <summary>
    /// A reset request needs only the email, and the same login error label reports when it is
    /// empty.
    /// </summary>
    private async void BtnForgotPassword_Clicked(object sender, EventArgs e)
    {
      string strMessage = "";
      // Check for errors
      if (String.IsNullOrWhiteSpace(TxtLoginEmail.Text))
      {
        strMessage = strMessage + "E-mail Address is empty" + "\r\n";
      }
      if (strMessage != "")
      {
        LblLoginErrorMessages.Text = strMessage;
        LblLoginErrorMessages.IsVisible = true;
      }
      else
      {
        // No errors, so request reset email from server
        if (MainPage.objNetConnection.CheckNetConnection())
        {
          await RequestResetPassword();
        }
      }
    }

    private async Task RequestResetPassword()
    {
      try
      {
        // Removing the header before adding it keeps a single User-Agent value on the shared
        // client when a reset is requested more than once.
        client.DefaultRequestHeaders.Remove("User-Agent");
        client.DefaultRequestHeaders.Add("User-Agent", MainPage.strUserAgent);
        // A first field of "1" means the link was sent; any other value puts field 1 into the
        // login error label.
        string strResult = await client.GetStringAsync(MainPage.strWebsite + "request-password-reset.php?email=" + Uri.EscapeDataString(TxtLoginEmail.Text));
        List<string> listResult = strResult.Split(",").ToList();
        // Result[0]==1 indicates password reset succesful
        // Otherwise Result[1] contains an error message
        if (listResult[0] == "1")
        {
          await DisplayAlert("Password Reset Link Sent", "A password reset link has been e-mailed to you. ", "OK");
        }
        else
        {
          LblLoginErrorMessages.Text = listResult[1];
          LblLoginErrorMessages.IsVisible = true;
        }
      }
      catch (IOException)
      {
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch (System.Net.WebException)
      {
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch (Exception)
      {
        await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
      }
    }

    /// <summary>
    /// Each failed rule adds its own line, so all problems show together. Email, password and
    /// display name may not contain commas because the server's replies are comma-separated, and
    /// the email and display name come back inside the registration reply.
    /// </summary>
    private async void BtnSubmitRegistration_Clicked(object sender, EventArgs e)
    {
      string strMessage = "";
      // Check for errors
      if (String.IsNullOrWhiteSpace(TxtRegisterEmail.Text))
      {
        strMessage = strMessage + "E-mail Address is empty" + "\r\n";
      }
      else
      {
        // Check for comma
        if (TxtRegisterEmail.Text.Contains(","))
        {
          strMessage = strMessage + "E-mail addresses cannot contain a comma" + "\r\n";
        }
      }
      if (String.IsNullOrWhiteSpace(TxtRegisterPassword.Text))
      {
        strMessage = strMessage + "Password is empty" + "\r\n";
      }
      else
      {
        // Any length below 8 fails, so an 8-character password passes this check.
        if (TxtRegisterPassword.Text.Length < 8)
        {
          strMessage = strMessage + "Password length must be greater than 8 characters" + "\r\n";
        }
        if(!TxtRegisterPassword.Text.Any(Char.IsUpper))
        {
          strMessage = strMessage + "Password must include at least 1 uppercase character" + "\r\n";
        }
        if (!TxtRegisterPassword.Text.Any(Char.IsDigit))
        {
          strMessage = strMessage + "Password must include at least 1 number" + "\r\n";
        }
        // Check for comma
        if (TxtRegisterPassword.Text.Contains(","))
        {
          strMessage = strMessage + "Password must not contain a comma" + "\r\n";
        }
      }
      // This runs even when the password is empty, so an empty password with a filled repeat field
      // reports both errors.
      if (TxtRegisterPassword.Text != TxtRegisterRepeatPassword.Text)
      {
        strMessage = strMessage + "Passwords don't match" + "\r\n";
      }
      if (String.IsNullOrWhiteSpace(TxtRegisterDisplayName.Text))
      {
        strMessage = strMessage + "Display Name is empty" + "\r\n";
      }
      else
      {
        // Check for comma
        if (TxtRegisterDisplayName.Text.Contains(","))
        {
          strMessage = strMessage + "Display Name must not contain a comma" + "\r\n";
        }
      }
      if(strMessage != "")
      {
        LblRegisterErrorMessages.Text = strMessage;
        LblRegisterErrorMessages.IsVisible = true;
      }
      else
      {
        // No errors, so send data to server
        if (MainPage.objNetConnection.CheckNetConnection())
        {
          await SendRegistrationDetails();
        }
      }
    }

    private async Task SendRegistrationDetails()
    {
      // The checkbox becomes the newsletter query value, "1" or "0".
      string strSendNewsLetter = "0";
      if (ChkSendNewsLetter.IsChecked == true)
      {
        strSendNewsLetter = "1";
      }
      try
      {
        // The registration reply orders its fields differently from the login reply: field 2 is
        // the display name, 3 the email, 4 the session ID and 5 the newsletter flag. Counters for
        // the new account start at zero.
        string strResult = await client.GetStringAsync(MainPage.strWebsite + "create_user.php?email=" + Uri.EscapeDataString(TxtRegisterEmail.Text) + "&password=" + Uri.EscapeDataString(TxtRegisterPassword.Text) + "&displayname=" + Uri.EscapeDataString(TxtRegisterDisplayName.Text) + "&newsletter=" + strSendNewsLetter);
        List<string> listResult = strResult.Split(",").ToList();
        // listResult[0]==1 indicated success etc
        if (listResult[0] != "1")
        {
          LblRegisterErrorMessages.Text = listResult[1];
          LblRegisterErrorMessages.IsVisible = true;
        }
        else
        {
          // Login newly registered user and redirect to home
          UserAccount objUser = new UserAccount()
          {
            Id = 1,
            Email = listResult[3],
            DisplayName = listResult[2],
            LoggedIn = 1,
            SessionID = listResult[4],
            Newsletter = Convert.ToInt16(listResult[5]),
            XP = 0,
            Streak = 0,
            StreakFreezeRemaining = 0,
            Coins = 0,
            PrizeTokens = 0,
            LeagueEntryExpiryDateTime = "",
            Ingots = 0
          };
          // Without Remember the password is not assigned here, so the typed password is not
          // written to the local row.
          if (ChkRegisterRememberLoginDetails.IsChecked == true)
          {
            objUser.Password = TxtRegisterPassword.Text;
            objUser.Remember = 1;
    }
          else
          {
            objUser.Remember = 0;
    }
          // Create local SQLite storage & write entry to it
          var db = new SQLite.SQLiteConnection(MainPage.strDBCompletePath);
          db.CreateTable<UserAccount>();
          // Clears any earlier stored row for this account before the insert.
          db.Delete(objUser);
          int intInserted = db.Insert(objUser);
          db.Close();
          // Insert returns the number of rows added. A result of 0 means the account was not
          // stored locally, and it is reported as a failed login even though the server accepted
          // the registration.
          if (intInserted > 0)
          {
            await DisplayAlert("Account Created", "You are now logged in", "OK");
            // Removes the page at the top of the stack, returning the user to the page beneath it.
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
          }
          else
          {
            await DisplayAlert("Error", "Failed to login", "OK");
          }
        }
      }
      catch (IOException)
      {
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch (System.Net.WebException)
      {
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch (Exception)
      {
        await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
      }
    }

    private void ClearAllFields()
    {
      TxtRegisterEmail.Text = "";
      TxtRegisterPassword.Text = "";
      TxtRegisterRepeatPassword.Text = "";
      TxtRegisterDisplayName.Text = "";
      ChkRegisterRememberLoginDetails.IsChecked = false;
      ChkSendNewsLetter.IsChecked = false;
    }

    /// <summary>
    /// Runs on every connectivity change while the page is showing.
    /// </summary>
    private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
      CheckConnection();
    }

    private void CheckConnection()
    {
      // When online, both tabs' connection labels fade to opacity 0 over 250 ms; when offline,
      // they fade back to 1.
      if(MainPage.objNetConnection.CheckNetConnection()==true)
      {
        LblLoginConnection.FadeTo(0, 250).ContinueWith(result =>
        {
        });
        LblRegisterConnection.FadeTo(0, 250).ContinueWith(result =>
        {
        });
      }
      else
      {
        LblLoginConnection.FadeTo(1, 250).ContinueWith(result =>
        {
        });
        LblRegisterConnection.FadeTo(1, 250).ContinueWith(result =>
        {
        });
      }
    }

    private async Task GetPurchases()
    {
      // Check against cloud backup
      try
      {
        // The session ID from the login reply identifies the user to the purchases endpoint.
        string strResult = await client.GetStringAsync(MainPage.strWebsite + "get-purchases.php?user=" + MainPage.objUser.SessionID);
        // Records are separated by "<record>" plus CRLF, and each record's fields by "<field>". A
        // first element of "0" means no purchases or a server error, and the local table is left
        // unchanged.
        List<string> listResult = strResult.Split("<record>\r\n").ToList();
        // listResult[0]==1 found, listResult[0]==0 not found
        if (listResult[0] != "0")
        {
          // Open SQLite connection and overwrite local database with the cloud results
          using (var db = new SQLite.SQLiteConnection(MainPage.strDBCompletePath))
          {
            // One transaction, so a reply that fails to parse leaves the saved rows as they were
            db.BeginTransaction();
            // Dropping and recreating the table clears every stored purchase, so afterwards it
            // holds exactly the downloaded records.
            db.DropTable<Purchase>();
            db.CreateTable<Purchase>();
            List<string> objFields = new List<string>();
            foreach (var item in listResult)
            {
              objFields = item.Split("<field>").ToList();
              objPurchase = new Purchase();
              // A non-numeric Id throws here, which skips Commit and jumps to the general error
              // alert.
              objPurchase.Id = Convert.ToInt32(objFields[0]);
              objPurchase.PurchaseDate = objFields[1];
              objPurchase.ProductID = objFields[2];
              objPurchase.PurchaseState = objFields[3];
              objPurchase.TransactionID = objFields[4];
              objPurchase.Token = objFields[4];
              db.Insert(objPurchase);
            }
            db.Commit();
          }
        }
        // Else either user has not purchased ad removal, or a cloud error has occurred so no changes are made
      }
      catch (IOException)
      {
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch (System.Net.WebException)
      {
        await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
      }
      catch (Exception)
      {
        await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
      }
    }

    /// <summary>
    /// Any typing hides the login error label and empties its text; the registration label is left
    /// as it is.
    /// </summary>
    private void HandleTextField_Changed(object sender, TextChangedEventArgs e)
    {
      LblLoginErrorMessages.IsVisible = false;
      LblLoginErrorMessages.Text = "";
    }
}
