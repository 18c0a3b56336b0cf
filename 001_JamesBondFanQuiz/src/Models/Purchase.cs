/*
 * Row type for a SQLite purchase table keyed by Id, which is not auto-incremented; every other
 * detail is stored as a string.
 */
namespace JamesBondFanQuiz.Models
{
     public class Purchase
    {
        [SQLite.PrimaryKey]
        public int Id { get; set; }
        public string PurchaseDate { get; set; }
        public string ProductID { get; set; }
        public string Token { get; set; }
        public string PurchaseState { get; set; }
        public string TransactionID { get; set; }
    }
}
