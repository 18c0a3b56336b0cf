/*
 * Stores the local user account as a SQLite row, with length limits on the email, display name and
 * session id. It also turns colon-separated durations into points in time. Each Convert method
 * splits its input on ':', reads the parts as 16-bit integers and adds them to DateTime.Now, so
 * results depend on when the call is made. A part that is not a number, or is out of range, makes
 * Convert.ToInt16 throw.
 */
using System;

namespace JamesBondFanQuiz.Models
{
    public class UserAccount
    {
        [SQLite.PrimaryKey]
        public int Id { get; set; }
        [SQLite.MaxLength(255)]
        public string Email { get; set; }
        public string Password { get; set; }
        [SQLite.MaxLength(15)]
        public string DisplayName { get; set; }
        public int LoggedIn { get; set; }
        public int Remember { get; set; }
        [SQLite.MaxLength(255)]
        public string SessionID { get; set; }
        public int Newsletter { get; set; }
        public long XP { get; set; }
        public long Streak { get; set; }
        public string StreakExpiryDateTime { get; set; }

        /// <summary>
        /// Expects at least three fields. A minutes field of 99 is a marker that returns "nostreak"
        /// instead of a time. Otherwise "2:30:15" yields now plus 2 hours 30 minutes 15 seconds,
        /// formatted with the current culture.
        /// </summary>
        public string ConvertStreakExpiry(string streakExpiryTime)
        {
            string strDateTime;
            if (Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[1]) == 99)
            {
                strDateTime = "nostreak";
            }
            else
            {
                int hours = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[0]);
                int minutes = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[1]);
                int seconds = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[2]);


                DateTime triggerTime = new DateTime();
                triggerTime = DateTime.Now;
                triggerTime = triggerTime.AddHours(hours);
                triggerTime = triggerTime.AddMinutes(minutes);
                triggerTime = triggerTime.AddSeconds(seconds);
                strDateTime = triggerTime.ToString();
            }
            return strDateTime;
        }
        /// <summary>
        /// Takes the same duration as ConvertStreakExpiry minus hoursBefore hours and returns it as
        /// a DateTime, with no 99 check. With the default 5, "7:10:00" gives now plus 2 hours 10
        /// minutes, while "3:00:00" gives an hour count of -2 and so a time 2 hours in the past.
        /// </summary>
        public DateTime ConvertStreakExpiryToAlarmDateTime(string streakExpiryTime, short hoursBefore = 5)
        {
            int minutes = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[1]);
            int hours = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[0]);
            int seconds = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[2]);
            hours = hours - hoursBefore;
            DateTime triggerTime = new DateTime();
            triggerTime = DateTime.Now;
            triggerTime = triggerTime.AddHours(hours);
            triggerTime = triggerTime.AddMinutes(minutes);
            return triggerTime.AddSeconds(seconds);
        }
        /// <summary>
        /// Reads fields 3 to 5, so the input needs six colon-separated parts. For example,
        /// "1:0:0:20:15:0" gives now plus 20 hours 15 minutes, and the first three parts are
        /// ignored.
        /// </summary>
        public DateTime ConvertStreakExpiryToLastDayOfMonth(string streakExpiryTime)
        {
            int hours = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[3]);
            int minutes = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[4]);
            int seconds = Convert.ToInt16(streakExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[5]);

            DateTime triggerTime = new DateTime();
            triggerTime = DateTime.Now;
            triggerTime = triggerTime.AddHours(hours);
            triggerTime = triggerTime.AddMinutes(minutes);
            return triggerTime.AddSeconds(seconds);
        }

        public int StreakFreezeRemaining { get; set; }
        public string DateStreakExpiredMessageShown { get; set; }
        public long Coins { get; set; }
        public long PrizeTokens { get; set; }
        public long Ingots { get; set; }
        public string LeagueEntryExpiryDateTime { get; set; }
        public short FullVersion { get; set; }
        /// <summary>
        /// Works like ConvertStreakExpiry but has no 99 marker. For example, "0:45:00" gives now
        /// plus 45 minutes as a culture-formatted string.
        /// </summary>
        public string ConvertLeagueEntryExpiry(string leagueEntryExpiryTime)
        {
            int minutes = Convert.ToInt16(leagueEntryExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[1]);
            int hours = Convert.ToInt16(leagueEntryExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[0]);
            int seconds = Convert.ToInt16(leagueEntryExpiryTime.Split(new string[] { ":" }, StringSplitOptions.None)[2]);
            DateTime triggerTime = new DateTime();
            triggerTime = DateTime.Now;
            triggerTime = triggerTime.AddHours(hours);
            triggerTime = triggerTime.AddMinutes(minutes);
            triggerTime = triggerTime.AddSeconds(seconds);
            return triggerTime.ToString();
        }


    }
}
