/*
 * Fetches one advertisement from the quiz website into this object's properties, and asks in-app
 * billing about the full-version purchase and price. GetAdDetails requests the ad keyed by
 * AdOffset, then advances or resets the offset and saves it to the local SQLite Setting table, so
 * the next call asks for another ad. GetProductPrice fills LocalisedUnlockPrice, which
 * GetAdDetails appends to ads whose field 0 is 3, so it must run first for the price to appear.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SQLite;
using Plugin.InAppBilling;

namespace JamesBondFanQuiz.Models
{
    public class Advertisement
    {
        private int intAdOffset;
        /// <summary>
        /// One HttpClient per Advertisement, reused by every GetAdDetails call.
        /// </summary>
        HttpClient client = new HttpClient();
        private string strHeader;
        private string strImageHeaderPath;
        private string strMainText;
        private string strBackgroundColour;
        private string strLink;
        private string strLocalisedUnlockPrice;

        public Advertisement()
        {
            AdOffset = 0;
        }
        public int AdOffset
        {
            get { return intAdOffset; }
            set
            {
                intAdOffset = value;
            }
        }
        public string Header
        {
            get { return strHeader; }
            set
            {
                strHeader = value;
            }
        }
        public string ImageHeaderPath
        {
            get { return strImageHeaderPath; }
            set
            {
                strImageHeaderPath = value;
            }
        }
        public string MainText
        {
            get { return strMainText; }
            set
            {
                strMainText = value;
            }
        }
        public string BackgroundColour
        {
            get { return strBackgroundColour; }
            set
            {
                strBackgroundColour = value;
            }
        }
        public string Link
        {
            get { return strLink; }
            set
            {
                strLink = value;
            }
        }
        public string LocalisedUnlockPrice
        {
            get { return strLocalisedUnlockPrice; }
            set
            {
                strLocalisedUnlockPrice = value;
            }
        }
        /// <summary>
        /// Returns 1 if the store lists productId among the in-app purchases, 0 if it does not, and
        /// -1 if billing cannot connect or any exception is thrown.
        /// </summary>
        public async Task<int> WasItemPurchased(string productId)
        {
            //Creating a reference for Current in-app billing from the plugin crossInApp Billing
            var billing = CrossInAppBilling.Current;
            try
            {
                // Connecting to in-app Billing
                var connected = await billing.ConnectAsync();
                // Returning here still runs the finally block, so DisconnectAsync is called on
                // every path after the connect attempt.
                if (!connected)
                {
                    //Not able to connect, we can't purchase
                    return -1;
                }
                var purchases = await billing.GetPurchasesAsync(Plugin.InAppBilling.ItemType.InAppPurchase);
      
                // A null purchase list makes the comparison false, so it counts as not purchased
                // and returns 0.
                if (purchases?.Any(p => p.ProductId == productId) == true)
                {
                    return 1;
                }
                return 0;
            }
            catch (InAppBillingPurchaseException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }
        public async Task GetAdDetails()
        {
            string localURL = MainPage.strWebsite + "get-ads.php" + "?key=" + AdOffset.ToString();
            var content = await client.GetStringAsync(localURL);
            // The reply is split on the <fieldend> marker. Field 0 is a code: 0 ends, and 3 adds
            // the price. Fields 1 to 5 hold the ad content, and field 6 decides the next offset,
            // so a reply that is not an end needs at least seven fields.
            var messages = content.Split(new string[] { "<fieldend>" }, StringSplitOptions.None).ToList();
            if (messages[0] != "0")//If its not zero then its NOT the end
            {
                using (SQLiteConnection conn = new SQLiteConnection(MainPage.strDBCompletePath))//Set the DB file
                {
                    conn.CreateTable<Setting>();
                    // Field 6 equal to "0" moves on to the next ad, and anything else wraps back
                    // to the first. For example, offset 2 with field 6 "0" saves 3, and the next
                    // request uses key=3, while field 6 "1" saves 0.
                    if (messages[6] == "0")
                    {
                        AdOffset += 1;
                    }
                    else
                    {
                        AdOffset = 0;
                    }
                    string strQuery = "update Setting set SettingValue = ? where Name = 'Ad Offset';";//Update the AdOffset value in the database;
                    conn.Query<Setting>(strQuery, AdOffset.ToString());
                }
                // The literal text NULL marks a missing field, which gets a default: empty for the
                // header, image and text, c0c0c0 for the colour, and LOCAL for the link.
                if (messages[1] != "NULL")
                {
                    Header = messages[1];
                }
                else
                {
                    Header = "";
                }
                if (messages[2] != "NULL")
                {
                    ImageHeaderPath = "https://app.quiz-service.example/ads/" + messages[2];
                }
                else
                {
                    ImageHeaderPath = "";
                }
                if (messages[3] != "NULL")
                {
                    MainText = messages[3];
                    // When LocalisedUnlockPrice has not been set, appending it adds nothing, since
                    // concatenating a null string leaves the text unchanged.
                    if (messages[0] == "3") 
                    {
                        MainText += LocalisedUnlockPrice;
                    }
                }
                else
                {
                    MainText = "";
                }
                if (messages[4] != "NULL")
                {
                    BackgroundColour = messages[4];
                }
                else
                {
                    BackgroundColour = "c0c0c0";
                }
                if (messages[5] != "NULL")
                {
                    Link = messages[5];
                }
                else
                {
                    Link = "LOCAL";
                }
            


            }

        }
        public async Task<bool> GetProductPrice()
        {
            // This return comes before the try, so the finally block and its disconnect are not
            // reached.
            if (!CrossInAppBilling.IsSupported)
                return false;

            var billing = CrossInAppBilling.Current;
            try
            {
                 //Id of premium package in store
                string[] productIds = { "full_version" };

                var connected = await billing.ConnectAsync();
                if (!connected)
                {
                    //We are offline or can't connect, don't try to purchase
                    return false;
                }

                var items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds);
                foreach (var item in items)
                {
                    if (item.ProductId == "full_version")
                    {
                        LocalisedUnlockPrice = item.LocalizedPrice;
                    }
                }

                // True means the lookup ran, not that a price was found; if no item has the id,
                // LocalisedUnlockPrice keeps its earlier value.
                return true;
            }
            catch (InAppBillingPurchaseException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                await billing.DisconnectAsync();
            }
        }
   
    }
}
