/*
 * Checks, through UserAccount and Question, that colon-separated countdowns become date-times
 * measured from now, and that shuffling keeps every answer.
 */
using JamesBondFanQuiz.Models;
using Xunit;

namespace JamesBondFanQuiz.Tests
{
    /// <summary>The rules the jobs rest on, through the app's own classes.</summary>
    public class RuleTests
    {
        static DateTime Parse(string value) => Convert.ToDateTime(value);

        [Fact]
        public void StreakCountdownsTurnIntoTimesFromNow()
        {
            var user = new UserAccount();
            Assert.Equal("nostreak", user.ConvertStreakExpiry("0:99:0"));
            // "2:30:15" is about 150.25 minutes ahead, and the one-minute window absorbs time
            // passing while the test runs.
            Assert.InRange(Parse(user.ConvertStreakExpiry("2:30:15")) - DateTime.Now, TimeSpan.FromMinutes(150), TimeSpan.FromMinutes(151));
            // A negative countdown (a streak that has just ended) gives a time in the past.
            Assert.True(Parse(user.ConvertStreakExpiry("-3:-10:0")) < DateTime.Now.AddHours(-3));
            Assert.InRange(Parse(user.ConvertLeagueEntryExpiry("1:0:0")) - DateTime.Now, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(60));
        }

        [Fact]
        public void ReminderTimesComeFromTheRightCountdownFields()
        {
            var user = new UserAccount();
            // The expected reminder is five hours before the 10:30 countdown ends: 630 minus 300
            // gives about 330 minutes.
            Assert.InRange(user.ConvertStreakExpiryToAlarmDateTime("10:30:00", 5) - DateTime.Now, TimeSpan.FromMinutes(329), TimeSpan.FromMinutes(331));
            // The six-field form should land about 48 hours ahead, which matches its fourth field
            // rather than its first three.
            Assert.InRange(user.ConvertStreakExpiryToLastDayOfMonth("10:30:00:48:0:0") - DateTime.Now, TimeSpan.FromHours(47.9), TimeSpan.FromHours(48.1));
            Assert.ThrowsAny<Exception>(() => user.ConvertStreakExpiry("bad"));
        }

        [Fact]
        public void ShufflingKeepsEachAnswerOnce()
        {
            var question = new Question();
            foreach (var text in new[] { "A", "B", "C", "D" })
                question.AnswerChoices.Add(new Answer { AnswerText = text, CorrectAnswer = text == "C" });
            question.ResetAnswerPKs();
            question.ShuffleAnswers();
            Assert.Equal(new[] { "A", "B", "C", "D" }, question.AnswerChoices.Select(a => a.AnswerText).OrderBy(t => t));
            // Only "C" was marked correct, so exactly one correct answer must remain after
            // shuffling.
            Assert.Single(question.AnswerChoices, a => a.CorrectAnswer);
        }
    }
}
