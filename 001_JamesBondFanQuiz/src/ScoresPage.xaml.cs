using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.InAppBilling;

namespace JamesBondFanQuiz
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ScoresPage : ContentPage
	{
		/// <summary>
		/// Code-behind for the two-group leaderboard page; the toolbar items and nested tab views
		/// are declared in ScoresPage.xaml.
		/// </summary>
		public ScoresPage ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Clicked handlers are wired by name from the XAML toolbar items, so renaming one requires
		/// renaming it there too.
		/// </summary>
		void TbiProfile_Clicked(object sender, System.EventArgs e)
		{
			
		}

		void TbiHiScores_Clicked(object sender, System.EventArgs e)
		{
			
		}
		void TbiTwitter_Clicked(object sender, System.EventArgs e)
		{
			
		}

		void TbiHelp_Clicked(object sender, System.EventArgs e)
		{
			
		}

		void TbiLogin_Clicked(object sender, System.EventArgs e)
		{
			
		}
	}
}
