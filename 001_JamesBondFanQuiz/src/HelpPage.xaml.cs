/*
 * Keeps the user's ad-personalisation choice in a Setting row named AdPermission, mirrors it to
 * the AdMob plugin, and shows the personalisation switch only while the full version is
 * unpurchased. On appearing, the page reads the choice from SQLite, sets the switch and plugin
 * flag, then runs the purchase check if the device is online. While the page is visible, each
 * connectivity change reruns that check. Toggling the switch writes 1 or 0 back to the same row.
 */
using System;
using System.Linq;
using JamesBondFanQuiz.Models;
using Plugin.MauiMTAdmob;
using SQLite;

namespace JamesBondFanQuiz;

public partial class HelpPage : ContentPage
{
    public HelpPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        CheckConnection();

        MainPage.intAdChoice = GetAdChoiceFromDB();

        if (MainPage.intAdChoice == 1)
        {
            SwtAdPersonalisation.IsToggled = true;
            
            CrossMauiMTAdmob.Current.UserPersonalizedAds = true;
        }
        else
        {
            SwtAdPersonalisation.IsToggled =false;

            CrossMauiMTAdmob.Current.UserPersonalizedAds = false;
        }

        // Re-checks the purchase and ad state whenever connectivity changes.
        Microsoft.Maui.Networking.Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Removing the handler added in OnAppearing means repeated visits do not stack duplicate
        // handlers.
        Microsoft.Maui.Networking.Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
    }

    private void CheckConnection()
    {
        if (MainPage.objNetConnection.CheckNetConnection())
        {
            ShowAdsCheck();
        }
    }

    private void Connectivity_ConnectivityChanged(object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
    {
        CheckConnection();
    }

    /// <summary>
    /// Returns the stored AdPermission value, or -1 meaning no choice yet. When the query finds
    /// anything other than exactly one row, it inserts a row with Id 1 and value '-1'.
    /// </summary>
    private int GetAdChoiceFromDB()
    {
        using (SQLiteConnection objSQLiteConnection = new SQLiteConnection(MainPage.strDBCompletePath, true))
        {
            objSQLiteConnection.CreateTable<Setting>();

            var queryResult = objSQLiteConnection.Query<Setting>("select * from Setting where Name='AdPermission'");

            if (queryResult.Count() == 1)
            {
                // SettingValue goes through a string to Int16, so a stored '1' becomes 1.
                return Convert.ToInt16(queryResult[0].SettingValue.ToString());
            }
            else
            {
                objSQLiteConnection.Query<Setting>("insert into Setting (Id, Name, SettingValue) values (1, 'AdPermission', '-1')");

                return -1;
            }
        }
    }

    private void SwtAdPersonalisation_Toggled(object sender, ToggledEventArgs e)
    {
        if (SwtAdPersonalisation.IsToggled)
        {
            MainPage.intAdChoice = 1;

            CrossMauiMTAdmob.Current.UserPersonalizedAds = true;
        }
        else
        {
            MainPage.intAdChoice = 0;

            CrossMauiMTAdmob.Current.UserPersonalizedAds = false;
        }

        using (SQLiteConnection objSQLiteConnection = new SQLiteConnection(MainPage.strDBCompletePath, true))
        {
            objSQLiteConnection.CreateTable<Setting>();

            // The ? placeholder binds intAdChoice, so the row stores 1 when the switch is on and 0
            // when it is off.
            objSQLiteConnection.Query<Setting>("update Setting set SettingValue = ? where Name = 'AdPermission';", MainPage.intAdChoice);
        }
    }

    private async void BtnPrivacyPolicy_Clicked(object sender, EventArgs e)
    {
        await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("https://www.triviahouse.example/app-privacy-policy/");
    }

    private async void ShowAdsCheck()
    {
        MainPage.intFullVersion = await MainPage.objAdvert.WasItemPurchased("full_version");

        // A result of 0 from WasItemPurchased is treated as not bought, so the personalisation
        // switch stays visible.
        if (MainPage.intFullVersion == 0)
        {
            AdPersonalisation.IsVisible = true;

            // Ads are requested only after the user has stored a choice of 0 or 1; the initial -1
            // skips this.
            if (MainPage.intAdChoice > -1)
            {
                ShowAds(true);
            }
        }
        else
        {
            AdPersonalisation.IsVisible = false;
            
            ShowAds(false);
        }
    }

    private async void ShowAds(bool show)
    {
        // The connection is checked again here, because the purchase lookup awaited before this
        // call may have finished after the network dropped.
        if (show && MainPage.objNetConnection.CheckNetConnection())
        {
            await MainPage.objAdvert.GetProductPrice();
        }
    }
}
