/*
 * Holds a question's text, explanation, answer choices and the user's choice, and can put the
 * choices in random order. ShuffleAnswers draws random choices, skips any whose AnswerPK is
 * already taken, and makes the first four it collects the new AnswerChoices. ResetAnswerPKs gives
 * the choices the distinct keys that this check relies on.
 */
using System;
using System.Collections.Generic;

namespace JamesBondFanQuiz.Models
{
    public class Question
    {
        ulong uint64QuestionPK;
        string strQuestion;
        List<Answer> lstAnswer = new List<Answer>();
        int intSelectedAnswer;
        string strExplanationText;
        ulong uint64UserAnswerPK;
        List<Answer> lstTempAnswers = new List<Answer>();

        public Question(ulong questionPK = 0)
        {
            QuestionPK = questionPK;
            QuestionText = "";
            // Starts at -1, which is outside any list index.
            SelectedAnswer = -1;
            ExplanationText = "";
            UserAnswerPK = 0;
        }
        /// <summary>
        /// Returns true if any answer in the working list has the same AnswerPK; it compares keys
        /// rather than object identity.
        /// </summary>
        private bool IsShuffledAnswerAlreadyChosen(Answer objChosenAnswer)
        {
            bool isFound = false;
            foreach (Answer ans in lstTempAnswers)
            {
                if (ans.AnswerPK == objChosenAnswer.AnswerPK)
                {
                    isFound = true;
                }
            }
            return isFound;
        }

        public void ResetAnswerPKs()
        {
            // With three choices keyed 7, 7 and 9, this gives them 0, 1 and 2.
            ulong counter = 0;
            foreach (var ans in AnswerChoices)
            {
                ans.AnswerPK = counter;
                counter++;
            }
        }
        /// <summary>
        /// Needs at least four choices with distinct AnswerPK values, or the loop cannot finish;
        /// with more than four, only four random ones are kept.
        /// </summary>
        public void ShuffleAnswers()
        {
            // A fresh list is needed because after an earlier shuffle the old working list is the
            // same object as AnswerChoices.
            lstTempAnswers = new List<Answer>();
            Answer theChosenAnswer;
            Random randomNumber = new Random();
            while (lstTempAnswers.Count < 4)
            {
                theChosenAnswer = AnswerChoices[randomNumber.Next(AnswerChoices.Count)];
                if (IsShuffledAnswerAlreadyChosen(theChosenAnswer) == false)
                {
                    lstTempAnswers.Add(theChosenAnswer);
                }
            }
            AnswerChoices = new List<Answer>();
            AnswerChoices = lstTempAnswers;
        }
        public ulong QuestionPK
        {
            get { return uint64QuestionPK; }
            set { uint64QuestionPK = value; }
        }
        public string QuestionText
        {
            get { return strQuestion; }
            set { strQuestion = value; }
        }
        public List<Answer> AnswerChoices
        {
            get { return lstAnswer; }
            set { lstAnswer = value; }
        }

        public int SelectedAnswer
        {
            get { return intSelectedAnswer; }
            set { intSelectedAnswer = value; }
        }
        public string ExplanationText
        {
            get { return strExplanationText; }
            set { strExplanationText = value; }
        }
        public ulong UserAnswerPK
        {
            get { return uint64UserAnswerPK; }
            set { uint64UserAnswerPK = value; }
        }
    }
}
