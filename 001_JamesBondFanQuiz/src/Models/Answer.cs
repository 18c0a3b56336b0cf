/*
 * Holds one answer choice: its text, whether it is correct, and two keys. AnswerPK is the key
 * Question uses to tell choices apart while shuffling, and ResetAnswerPKs renumbers it. DBAnswerPK
 * is kept separately, and that renumbering leaves it unchanged.
 */
namespace JamesBondFanQuiz.Models
{
    public class Answer
    {
        ulong uint64answerPK;
        private string strAnswer;
        private bool blnCorrectAnswer;
        private ulong uint64DBanswerPK;

        public Answer(ulong answerPK = 0)
        {
            AnswerPK = answerPK;
            AnswerText = "";
            CorrectAnswer = false;
        }
        public ulong AnswerPK
        {
            get { return uint64answerPK; }
            set { uint64answerPK = value; }
        }



        public string AnswerText
        {
            get { return strAnswer; }
            set { strAnswer = value; }
        }
        public bool CorrectAnswer
        {
            get { return blnCorrectAnswer; }
            set { blnCorrectAnswer = value; }
        }
        public ulong DBAnswerPK
        {
            get { return uint64DBanswerPK; }
            set { uint64DBanswerPK = value; }
        }
    }
}
