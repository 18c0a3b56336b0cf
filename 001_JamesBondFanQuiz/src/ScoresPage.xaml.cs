/*
 * Code-behind for a page whose toolbar handlers push other pages onto the navigation stack or open
 * an external link, and which picks the profile destination from the shared user object's login
 * flag.
 */
using System;
using Plugin.InAppBilling;

namespace JamesBondFanQuiz
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ScoresPage : ContentPage
	{
		public ScoresPage ()
		{
			InitializeComponent ();
		}

		void TbiProfile_Clicked(object sender, System.EventArgs e)
		{
			// Only a LoggedIn value of exactly 1 opens profile editing; any other value leads to
			// login or registration.
			if (MainPage.objUser.LoggedIn == 1)
			{
				Navigation.PushAsync(new EditProfilePage());
			}
			else
			{
				Navigation.PushAsync(new TabbedLoginRegisterPage());
			}
		}

		void TbiHiScores_Clicked(object sender, System.EventArgs e)
		{
			
		}
		void TbiTwitter_Clicked(object sender, System.EventArgs e)
		{
			Launcher.OpenAsync("https://twitter.com/example_account");
		}

		void TbiHelp_Clicked(object sender, System.EventArgs e)
		{
			Navigation.PushAsync(new HelpPage());
		}

		void TbiLogin_Clicked(object sender, System.EventArgs e)
		{
			Navigation.PushAsync(new TabbedLoginRegisterPage());
		}
	}
}
