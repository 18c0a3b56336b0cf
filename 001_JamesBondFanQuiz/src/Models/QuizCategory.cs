/*
 * Plain data for one quiz category: an id, a name, an integer completion value and two colour
 * strings.
 */
namespace JamesBondFanQuiz.Models
{
    class QuizCategory
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public int Completed { get; set; }
        public string CategoryColour { get; set; }
        public string TextColour { get; set; }
    }
}
