/*
 * Shows the user's purchase history as a list of streak freeze purchases. When the page appears,
 * GetPurchases downloads the purchase records from the server and replaces the local SQLite
 * Purchase table with them. OnAppearing then reads that table, newest first, and fills the bound
 * collection. If the download fails, an alert is shown and the list is built from whatever rows
 * are already stored.
 */
using System.Collections.ObjectModel;
using JamesBondFanQuiz.Models;
using SQLite;
using System.Linq;

namespace JamesBondFanQuiz;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PurchasesPage : ContentPage
{
    HttpClient client = new HttpClient();

    private readonly ObservableCollection<Purchase> purchases = [];
    private ObservableCollection<Purchase> Purchases => purchases;

    Purchase objPurchase = new Purchase();

    public PurchasesPage()
    {
        InitializeComponent();

        // The list is bound to the observable collection, so later Clear and Add calls update it
        // on screen without rebinding.
        LstvPurchases.ItemsSource = Purchases;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Awaited first so the local table holds the freshly synced rows before it is queried.
        await GetPurchases();

        using (var db = new SQLiteConnection(MainPage.strDBCompletePath))
        {
            // Creates the table only if it is missing, so the query also works when no sync has
            // ever stored rows.
            db.CreateTable<Purchase>();
            var lstPurchases = db.Query<Purchase>("select * from Purchase order by PurchaseDate desc");

            // Clears the collection because OnAppearing runs on every visit and would otherwise
            // add the same rows again.
            Purchases.Clear();

            if (lstPurchases.Count() > 0)
            {
                foreach (Purchase purchase in lstPurchases)
                {
                    string strCount = purchase.ProductID;
                    string strPlural = "";
                    string strFilterCategory = "";

                    // Take the last two characters of the product ID
                    strCount = strCount[(strCount.Length - 2)..];

                    // For a hypothetical ID "x_3", the last two characters are "_3", giving a
                    // count of 3 and the label "3 streak freeze days". A two-digit ending such as
                    // "12" has no underscore and falls through to the category checks.
                    if (strCount[..1] == "_")
                    {
                        // Drop the leading underscore
                        strCount = strCount[1..];

                        if (Convert.ToInt16(strCount) > 1)
                            strPlural = "s";

                        if (strCount == "1" && purchase.ProductID[..1] == "c")
                            strFilterCategory = strCount + " streak freeze day (sovereign exchange)";
                        else
                            purchase.ProductID = strCount + " streak freeze day" + strPlural;
                    }

                    else if (purchase.ProductID.Split('_')[0] == "category")
                        strFilterCategory = "Category Quiz Entry";

                    else
                        strFilterCategory = "League Entry";

                    // Only rows that still have no filter category are listed, so category and
                    // league entries are hidden, as are one-day freezes whose ID starts with "c".
                    if (strFilterCategory == "")
                        purchases.Add(purchase);

                }
            }
            else
            {
                // A placeholder row is added so an empty history shows a message instead of a
                // blank list.
                Purchase objNoPurchases = new Purchase();
                objNoPurchases.ProductID = "You have not made any purchases yet";
                objNoPurchases.PurchaseState = "";
                purchases.Add(objNoPurchases);
            }
        }
    }

    async Task GetPurchases()
    {
        try
        {
            string? content = await client.GetStringAsync(MainPage.strWebsite + "get-purchases.php?user=" + MainPage.objUser.SessionID);

            List<string> values = content.Split(["<record>\r\n"], StringSplitOptions.None).ToList();

            // A reply whose first record is "0" leaves the local table untouched.
            if (values[0] != "0")
            {
                using var db = new SQLiteConnection(MainPage.strDBCompletePath);
                // Dropping and recreating the table means rows removed on the server also
                // disappear locally. It is one transaction, so a reply that fails to parse leaves
                // the saved rows as they were.
                db.BeginTransaction();
                db.DropTable<Purchase>();
                db.CreateTable<Purchase>();

                List<string> InnerDetails = new List<string>();
                foreach (var s in values)
                {
                    // Each record holds the fields id, date, product ID, state and transaction ID,
                    // in that order, separated by "<field>".
                    InnerDetails = s.Split(new[] { "<field>" }, StringSplitOptions.None).ToList();

                    objPurchase = new Purchase();
                    objPurchase.Id = Convert.ToInt32(InnerDetails[0]);
                    objPurchase.PurchaseDate = InnerDetails[1];
                    objPurchase.ProductID = InnerDetails[2];
                    objPurchase.PurchaseState = InnerDetails[3];
                    objPurchase.TransactionID = InnerDetails[4];
                    objPurchase.Token = InnerDetails[4];
                    db.Insert(objPurchase);
                }
                db.Commit();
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
            // Any other failure, including a record that fails to parse, shows a generic error,
            // and the page still lists the stored rows.
            await DisplayAlert("Error", "There was an error connecting to the server.", "OK");
        }
    }
}
