/*
 * Shows a page that sells the in-app product unlocking the full version. Each time the page
 * appears, the button label takes the localised price held on MainPage.objAdvert when one is set.
 * A click runs PurchaseItem for "full_version", which connects to the store, buys and, on Android,
 * finalizes the purchase. The page closes itself only when that returns true.
 */
using Plugin.InAppBilling;

namespace JamesBondFanQuiz;

public partial class PurchaseFullVersionPage : ContentPage
{
	public PurchaseFullVersionPage()
	{
		this.InitializeComponent();
	}

    protected override void OnAppearing()
    {
        base.OnAppearing(); 
        // An empty or null price both fall back to the plain label.
        if(MainPage.objAdvert.LocalisedUnlockPrice != "" && MainPage.objAdvert.LocalisedUnlockPrice != null)
        {
            BtnPurchaseFullVersion.Text = "Upgrade To Full Version (" + MainPage.objAdvert.LocalisedUnlockPrice + ")";   
        }
        else
        {
            BtnPurchaseFullVersion.Text = "Upgrade To Full Version"; 
        }
    }

     private async void BtnPurchaseFullVersion_Clicked(object sender, EventArgs e)
     {
        // On failure or cancellation the page stays open, so the user can try again.
        if (await PurchaseItem("full_version",""))
        {
            await Navigation.PopAsync();
        }
     }

    public async Task<bool> PurchaseItem(string productId, string payload)
    {
        var billing = CrossInAppBilling.Current;
        try
        {
            // A failed connection returns false with no alert, and the finally block still
            // disconnects.
            var connected = await billing.ConnectAsync();
            if (!connected)
                return false;
            
            //try to purchase item
            var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, null, null, null);
            //possibility that a null came through.
            if(purchase == null)
            {
                //did not purchase
                return false;
            }
            else if(purchase.State == PurchaseState.Purchased)
            {
                //purchased!
                if (Device.RuntimePlatform == Device.Android)
                {
                    // Call this only if it is a purchased product not for Android Test Products
                    var transId = new string[] { purchase.TransactionIdentifier };
                    // Finalizing acknowledges the purchase on Android; other platforms return true
                    // without this step.
                    await CrossInAppBilling.Current.FinalizePurchaseAsync(transId);
                }

                return true;
            }

            // A purchase in any state other than Purchased, such as pending, counts as not bought.
            return false;
        }
        catch (InAppBillingPurchaseException purchaseEx)
        {
            // This one message is dropped silently, while other billing errors are shown to the
            // user.
            if(purchaseEx.Message != "Unable to process purchase.")
            {
                await DisplayAlert("Error", purchaseEx.Message.ToString(), "OK");
            }
            
            return false;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Issue Connecting", ex.ToString(), "OK");
            return false;
        }
        finally
        {
            // Runs after every exit, including early returns and caught exceptions.
            await billing.DisconnectAsync();
        }
    }
}
