/*
 * A name and value pair stored as a SQLite row with an auto-incremented Id. Values are strings, so
 * Advertisement writes its ad offset as text to the row named Ad Offset.
 */
namespace JamesBondFanQuiz.Models
{
    public class Setting
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        string name;
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
            }
        }
        string settingValue;
        public string SettingValue
        {
            get { return settingValue; }
            set
            {
                settingValue = value;
            }
        }
    }
}
