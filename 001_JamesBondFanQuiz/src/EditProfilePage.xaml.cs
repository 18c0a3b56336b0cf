/*
 * Lets the user edit the account profile kept in row Id=1 of the local SQLite UserAccount table,
 * and send the changes to the server. OnAppearing loads that row into the fields, and only then
 * turns on change detection. After that, every edit and every connectivity change reruns
 * CheckFieldsChanged to decide whether the submit button is enabled. Submitting validates the
 * fields, sends them as a GET query string and, when the server reports success, writes them back
 * to the same row. The page also shows or hides the full-version unlock button based on the
 * purchase state.
 */
using System.Net;

namespace JamesBondFanQuiz;

public partial class EditProfilePage : ContentPage
{
	/// <summary>
	/// Stays false until OnAppearing has filled the fields from the stored row, so calls to
	/// CheckFieldsChanged made before then leave blnChangesDetected untouched.
	/// </summary>
	bool blnEnableFieldChangeCheck;
	/// <summary>
	/// Callers reset this to false before each CheckFieldsChanged call, so a result from an earlier
	/// check does not carry over.
	/// </summary>
	bool blnChangesDetected;

	HttpClient client = new HttpClient();

	/// <summary>
	/// Only element 0 is ever read: it is the baseline for change detection and supplies the
	/// SessionID sent to the server.
	/// </summary>
	List<Models.UserAccount> lstUsers = new List<Models.UserAccount>();
	
	// Constructor
	public EditProfilePage()
	{
		InitializeComponent();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();

		// Subscribed here and removed in OnDisappearing, so the handler runs only while the page
		// is showing and is not stacked when the page reappears.
		Connectivity.ConnectivityChanged += (Connectivity_ConnectivityChanged);
		// Not awaited, so the stored details below load as soon as CheckConnection reaches its
		// first await.
		CheckConnection();

		// Load existing user details
		SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(MainPage.strDBCompletePath, true);
		// Creating the table first lets a fresh database return an empty list instead of failing
		// the query.
		conn.CreateTable<Models.UserAccount>();
		lstUsers = conn.Query<Models.UserAccount>("select * from UserAccount where Id=1");
		conn.Close();

		// With no stored row, the fields keep whatever they held.
		if (lstUsers.Count() > 0)
		{
			txtEmail.Text = lstUsers[0].Email;
			txtDisplayName.Text = lstUsers[0].DisplayName;
			
			// Flags are stored as integers, and any value other than 1 leaves the box unchecked.
			if (lstUsers[0].Remember==1)
			{
				chkRememberLoginDetails.IsChecked=true;
			}
			else
			{
				chkRememberLoginDetails.IsChecked=false;
			}

			if (lstUsers[0].Newsletter == 1)
			{
				ChkSendNewsletter.IsChecked=true;
			}
			else
			{
				ChkSendNewsletter.IsChecked=false;
			}
		}

		// Enabled only once the fields hold the stored values, so later comparisons measure real
		// edits.
		blnEnableFieldChangeCheck=true;
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();

		Connectivity.ConnectivityChanged -= (Connectivity_ConnectivityChanged);
	}

	async void CheckConnection()
	{
		if (MainPage.objNetConnection.CheckNetConnection() == true)
		{
			await lblConnection.FadeTo(0, 250).ContinueWith(result => { });

			blnChangesDetected=false;
			CheckFieldsChanged();

			// This only enables the button; the offline branch is what disables it.
			if (blnChangesDetected == true && string.IsNullOrWhiteSpace(txtOldPassword.Text)==false)
			{
				btnSubmitProfileUpdate.IsEnabled=true;
			}

			// A result of 1 hides the unlock button, 0 shows it with a price when one is
			// available, and any other value hides it.
			MainPage.intFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");

			if (MainPage.intFullVersion == 1)
			{
				BtnUnlockFullVersion.IsEnabled = false;
				BtnUnlockFullVersion.IsVisible = false;
			}
			else if (MainPage.intFullVersion == 0)
			{
				// Downalod production price
				if (await MainPage.objAdvert.GetProductPrice() ==true)
				{
					// If the price fetch fails, the button keeps its current text but is still
					// shown.
					if (MainPage.objAdvert.LocalisedUnlockPrice != "" && MainPage.objAdvert.LocalisedUnlockPrice != null)
					{
						BtnUnlockFullVersion.Text = "Unlock Full Version (" + MainPage.objAdvert.LocalisedUnlockPrice + ')';
					}
					else
					{
						BtnUnlockFullVersion.Text = "Unlock Full Version";
					}
				}

				BtnUnlockFullVersion.IsEnabled = true;
				BtnUnlockFullVersion.IsVisible = true;
			}
			else
			{
				BtnUnlockFullVersion.IsEnabled = false;
				BtnUnlockFullVersion.IsVisible = false;
			}

			ShowAdsCheck();
		}
		else
		{
			await lblConnection.FadeTo(1, 250).ContinueWith(result => { });

			btnSubmitProfileUpdate.IsEnabled = false;
		}
	}
	

	void Connectivity_ConnectivityChanged(object sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
	{
		CheckConnection();
	}
	

	/// <summary>
	/// The checks run in order and later ones override earlier ones. Edits set the flag, then a
	/// lone new-password field, an empty e-mail or an empty display name force it false. Example:
	/// the display name is edited and only New Password is typed, so the result is false until
	/// Repeat Password is filled too.
	/// </summary>
	void CheckFieldsChanged()
	{
		// Check if Remember Login Details has been changed
		if (blnEnableFieldChangeCheck == true)
		{
			if (lstUsers[0].Remember == 1 && chkRememberLoginDetails.IsChecked == false)
			{
				blnChangesDetected = true;
			}
			else if (lstUsers[0].Remember == 0 && chkRememberLoginDetails.IsChecked == true)
			{
				blnChangesDetected = true;
			}

			// Check if Send Newsletter has been changed
			if (lstUsers[0].Newsletter == 1 && ChkSendNewsletter.IsChecked == false)
			{
				blnChangesDetected = true;
			}
			else if (lstUsers[0].Newsletter == 0 && ChkSendNewsletter.IsChecked == true)
			{
				blnChangesDetected = true;
			}

			// Check if E-mail or Display Name has been changed
			if (txtEmail.Text != lstUsers[0].Email || txtDisplayName.Text != lstUsers[0].DisplayName)
			{
				blnChangesDetected = true;
			}

			// Check New Password fields are not empty
			if (!string.IsNullOrWhiteSpace(txtNewPassword.Text) && !string.IsNullOrWhiteSpace(txtRepeatPassword.Text))
			{
				blnChangesDetected = true;
			}

			// Set blnChangesDetected to false if only one password field is not empty
			if (string.IsNullOrWhiteSpace(txtNewPassword.Text) ^ string.IsNullOrWhiteSpace(txtRepeatPassword.Text))
			{
				blnChangesDetected = false;
			}

			// Set blnChangesDetected to false if E-mail is empty
			if (string.IsNullOrWhiteSpace(txtEmail.Text))
			{
				blnChangesDetected = false;
			}

			// Set blnChangesDetected to false if Display Name is empty
			if (string.IsNullOrWhiteSpace(txtDisplayName.Text))
			{
				blnChangesDetected = false;
			}
		}
	}

	/// <summary>
	/// Shared handler for field edits: it clears old errors and enables submit only when changes
	/// exist and Old Password is filled.
	/// </summary>
	void HandleTextField_Changed(object sender, EventArgs e)
	{
		lblErrorMessages.IsVisible=false;
		lblErrorMessages.Text="";

		blnChangesDetected = false;
		CheckFieldsChanged();
		
		if (blnChangesDetected == true && string.IsNullOrWhiteSpace(txtOldPassword.Text) == false)
		{
			btnSubmitProfileUpdate.IsEnabled = true;
		}
		else
		{
			btnSubmitProfileUpdate.IsEnabled = false;
		}
	}

	/// <summary>
	/// All validation failures are collected into one message. The server is contacted only when
	/// there are none, and when offline nothing further happens.
	/// </summary>
	async void BtnSubmitProfileUpdate_Clicked(object sender, EventArgs e)
	{
		lblErrorMessages.IsVisible=false;
		lblErrorMessages.Text="";
		string strErrorMsg="";

		// Check e-mail for commas or just text
		if (string.IsNullOrWhiteSpace(txtEmail.Text))
		{
			strErrorMsg +="E-mail Address is empty\r\n";
		}
		else if (txtEmail.Text.Contains(","))
		{
			strErrorMsg +="E-mail addresses cannot contain a comma\r\n";
		}

		// Client-side password validation
		if (!string.IsNullOrWhiteSpace(txtNewPassword.Text))
		{
			if (txtNewPassword.Text.Length < 8)
			{
				strErrorMsg +="Password length must be greater than 8 characters\r\n";
			}
			// char.IsUpper and char.IsDigit accept Unicode letters and digits, not just ASCII
			// ones.
			if (!txtNewPassword.Text.Any(char.IsUpper))
			{
				strErrorMsg +="Password must include at least 1 uppercase character\r\n";
			}
			if (!txtNewPassword.Text.Any(char.IsDigit))
			{
				strErrorMsg +="Password must include at least 1 number\r\n";
			}
			if (txtNewPassword.Text.Contains(","))
			{
				strErrorMsg +="Password must not contain a comma\r\n";
			}
			// Matching is checked only when New Password is filled; a blank New Password is sent
			// as empty.
			if (txtNewPassword.Text != txtRepeatPassword.Text)
			{
				strErrorMsg +="Passwords don't match\r\n";
			}
		}

		// Check display name for commas or just being empty
		if (string.IsNullOrWhiteSpace(txtDisplayName.Text))
		{
			strErrorMsg +="Display Name is empty\r\n";
		}
		else if (txtDisplayName.Text.Contains(","))
		{
			strErrorMsg +="Display Name must not contain a comma\r\n";
		}

		if (strErrorMsg!="")
		{
			lblErrorMessages.Text=strErrorMsg;
			lblErrorMessages.IsVisible=true;
		}
		else
		{
			// Send Account details to server
			if (MainPage.objNetConnection.CheckNetConnection()==true)
			{
				await SendAccountDetails();
			}
		}
	}

	async Task SendAccountDetails()
	{
		string strSendNewsLetter = "0";

		if (ChkSendNewsletter.IsChecked == true)
		{
			strSendNewsLetter = "1";
		}

		try
		{
			// User-typed values are percent-encoded, with null sent as empty, while SessionID and
			// the newsletter flag are appended as they are.
			var strURL = MainPage.strWebsite + "update-account-details.php?&email=" + Uri.EscapeDataString(txtEmail.Text ?? "") + "&opassword=" + Uri.EscapeDataString(txtOldPassword.Text ?? "") + "&npassword=" + Uri.EscapeDataString(txtNewPassword.Text ?? "") + "&displayname=" + Uri.EscapeDataString(txtDisplayName.Text ?? "") + "&session=" + lstUsers[0].SessionID + "&newsletter=" + strSendNewsLetter;
			string response = await client.GetStringAsync(strURL);

			// The reply is split on "<fieldend>". A first field of "1" means success; otherwise
			// the second field is shown as the error.
			string[] delim = { "<fieldend>" };
			List<string> lstResults = response.Split(delim, StringSplitOptions.None).ToList();

			if (lstResults[0]!="1")
			{
				lblErrorMessages.Text=lstResults[1];
				lblErrorMessages.IsVisible=true;
			}
			else
			{
				// Update local sqlite db
				using (SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(MainPage.strDBCompletePath, true))
				{
					conn.CreateTable<Models.UserAccount>();

					string remember = "0";
					string onlinePass="";

					if (chkRememberLoginDetails.IsChecked == true)
					{
						remember="1";
						// When login details are remembered, the stored password is the new one if
						// entered, else the old one; otherwise an empty string is stored.
						onlinePass=string.IsNullOrWhiteSpace(txtNewPassword.Text) ? txtOldPassword.Text : txtNewPassword.Text;
					}

					// Remember and Newsletter are concatenated from the fixed strings "0" or "1",
					// while user text goes in through the ? parameters.
					string strQuery = "update UserAccount set DisplayName=?, Email=?, Remember=" + remember
						+ ", Password=?, Newsletter=" + strSendNewsLetter + " where Id=1";

					conn.Query<Models.UserAccount>(strQuery, txtDisplayName.Text, txtEmail.Text, onlinePass);

					await DisplayAlert("Account Details Updated", "Your account details have been updated. ", "OK");
				}
			}
		}
		catch (System.IO.IOException)
		{
			await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
		}
		catch (WebException)
		{
			await DisplayAlert("No Connection","You are offline. Please retry when you have an Internet connection.","OK");
		}
		catch (Exception)
		{
			await DisplayAlert("Error","There was an error connecting to the server.","OK");
		}
	}

	void BtnUnlockFullVersion_Clicked(object sender, EventArgs e)
	{
		Navigation.PushAsync(new PurchaseFullVersionPage());
	}

	async void ShowAdsCheck()
	{
		// The purchase state is fetched again here. An intAdChoice of -1 skips the rest.
		MainPage.intFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");

		if (MainPage.intAdChoice != -1)
		{
			if (MainPage.intFullVersion == 0)
			{
				// Show Ad
				ShowAds(true);
			}
			else
			{
				// Hide Ad
				ShowAds(false);
			}
		}
	}

	async void ShowAds(bool show)
	{
		// Showing only refreshes the product price when online, and hiding does nothing.
		if (show==true)
		{
			if (MainPage.objNetConnection.CheckNetConnection()==true)
			{
				await MainPage.objAdvert.GetProductPrice();
			}
		}
	}

	async void TbiPurchases_Clicked(object sender, EventArgs e)
	{
		await Navigation.PushAsync(new PurchasesPage());
	}
}
