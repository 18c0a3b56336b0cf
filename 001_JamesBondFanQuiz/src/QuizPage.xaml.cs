/*
 * Runs a timed ten-question quiz. When the page appears and a connection is available, it
 * downloads one set of questions as delimited text and parses the set into Question and Answer
 * objects. A shared one-second timer counts each question down. An answer tap or a timeout ends
 * the question, and the Next button then moves on. Score, XP and the chosen answer keys build up
 * in page fields and are passed to FinalScorePage once the tenth question is over.
 */
using JamesBondFanQuiz.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.Maui.Networking;
using System.Threading.Tasks;
using System.Text.Json;

namespace JamesBondFanQuiz;

public partial class QuizPage : ContentPage
{
    /// <summary>
    /// One-based number of the question on screen. It stays 0 until the first question is shown, so
    /// every list lookup uses intCurrentQuestion - 1.
    /// </summary>
    private int intCurrentQuestion = 0;
    List<Question> lstChosenQuestions = new List<Question>();

    private int intDifficulty;
    private int intCategory;
    private bool blnCategoryCompleted;
    private int intLeague;
    private bool blnHeadToHead;

    /// <summary>
    /// One client is kept for the page's life, and every download in GetQuestions goes through it.
    /// </summary>
    HttpClient client = new HttpClient();

    /// <summary>
    /// Scratch objects that GetQuestions reuses while parsing each record and answer before adding
    /// it to the list.
    /// </summary>
    private Question objQuestion;
    private Answer objAnswer;

    /// <summary>
    /// While true, timer ticks change nothing. BtnNext_Clicked resets it to false, which lets the
    /// countdown run for the next question.
    /// </summary>
    private bool blnUserAnswered = false;
    /// <summary>
    /// Sum of the seconds left on the clock at each correct answer, so quicker answers score more.
    /// </summary>
    private int intScore = 0;
    private int intXP = 0;
    private string strChallengeKey = "";
    private string strOtherPlayer = "";
    /// <summary>
    /// Not used on this page; it is handed on unchanged to FinalScorePage.
    /// </summary>
    private string strCoinToken = "";
    /// <summary>
    /// True only while a download is in progress. It stops overlapping connectivity events from
    /// starting a second fetch.
    /// </summary>
    private bool blnGettingQuestions = false;

    public QuizPage(int difficulty, int category = 0, int league = 0, bool categoryCompleted = false, bool headToHead = false, string coinToken = "")
    {
        InitializeComponent();

        intDifficulty = difficulty;
        intCategory = category;
        blnCategoryCompleted = categoryCompleted;
        intLeague = league;
        blnHeadToHead = headToHead;

        strCoinToken = coinToken;

        // The timer starts here, before the page appears. Its ticks stay idle until GetQuestions
        // has filled the list.
        StartTimer();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Subscribing here and unsubscribing in OnDisappearing means connectivity changes only
        // trigger a fetch while this page is showing.
        Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        CheckConnection();
        CheckAndSetConnectionDependentItems();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);

        // A quiz left before its end takes its timer with it.
        if (args.NavigationType == NavigationType.Pop)
        {
            blnTimerRunning = false;
        }
    }

    /// <summary>
    /// Seconds left for the current question. ShowCurrentQuestion resets it to 17; the 16 here only
    /// matters before any question has loaded.
    /// </summary>
    private int count = 16;
    private bool blnTimerRunning = true;

    /// <summary>
    /// Ticks once a second on the UI thread for the page's whole life. Ticks do nothing until
    /// questions are loaded, after the user answers, or once count reaches zero. The timer stops
    /// when blnTimerRunning is false, which EndQuestion sets after the tenth question and
    /// OnNavigatedFrom sets when the quiz is left.
    /// </summary>
    private void StartTimer()
    {
        Device.StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (blnUserAnswered == false && count > 0)
                {
                    if (lstChosenQuestions.Count() > 0)
                    {
                        count--;

                        // The first tick after ShowCurrentQuestion takes count from 17 to 16. That
                        // leaves one second where the question shows but the answers are hidden
                        // and disabled. The next tick, at 15, reveals them.
                        if (count > 15)
                        {
                            this.LblTimer.Text = "";
                            this.EnableAnswerButtons(false);
                            this.ShowAnswerText(false);
                        }
                        else
                        {
                            if (count < 10)
                            {
                                // Pads single digits, so 7 displays as "07".
                                this.LblTimer.Text = "0" + count.ToString();
                            }
                            else
                            {
                                this.LblTimer.Text = count.ToString();
                            }

                            this.ShowAnswerText(true);
                            this.EnableAnswerButtons(true);

                            if (count <= 5)
                            {
                                LblTimer.TextColor = Colors.Red;

                                // The tick that reaches 0 ends the question as a miss. After that,
                                // count > 0 fails and later ticks do nothing until Next resets
                                // count.
                                if (count < 1)
                                {
                                    this.EndQuestion();
                                    this.QuestionFrame.BackgroundColor = Colors.Tomato;
                                }
                            }
                            else
                            {
                                LblTimer.TextColor = Colors.LimeGreen;
                            }
                        }
                    }
                }
            });

            return blnTimerRunning;
        });
    }

    private void ShowCurrentQuestion()
    {
        // 17 rather than 16 allows for the hidden-answer tick described in the timer. The visible
        // countdown then runs from 15 to 0.
        this.count = 17;
        this.LblTimer.Text = "";

        intCurrentQuestion = intCurrentQuestion + 1;
        this.LblQuestionNo.Text = "Question " + intCurrentQuestion.ToString();
        // Indexes the list directly, so the list must hold at least ten questions for all ten
        // rounds.
        this.LblQuestion.Text = lstChosenQuestions[intCurrentQuestion - 1].QuestionText;
 
        LblTimer.TextColor = Colors.LimeGreen;
    }


    private void ShowAnswerText(bool blnState)
    {
        if (blnState == true)
        {
            // Each question must carry at least four answer choices; the first four fill the four
            // buttons in order.
            this.BtnAnswer1.Text = lstChosenQuestions[intCurrentQuestion - 1].AnswerChoices[0].AnswerText;
            this.BtnAnswer2.Text = lstChosenQuestions[intCurrentQuestion - 1].AnswerChoices[1].AnswerText;
            this.BtnAnswer3.Text = lstChosenQuestions[intCurrentQuestion - 1].AnswerChoices[2].AnswerText;
            this.BtnAnswer4.Text = lstChosenQuestions[intCurrentQuestion - 1].AnswerChoices[3].AnswerText;
        }
        else
        {
            this.BtnAnswer1.Text = "";
            this.BtnAnswer2.Text = "";
            this.BtnAnswer3.Text = "";
            this.BtnAnswer4.Text = "";
        }
    }

    private void BtnAnswer1_Clicked(object sender, EventArgs e)
    {
        this.UserAnswered(1);
    }

    private void BtnAnswer2_Clicked(object sender, EventArgs e)
    {
        this.UserAnswered(2);
    }

    private void BtnAnswer3_Clicked(object sender, EventArgs e)
    {
        this.UserAnswered(3);
    }

    private void BtnAnswer4_Clicked(object sender, EventArgs e)
    {
        this.UserAnswered(4);
    }

    private void EnableAnswerButtons(bool blnState)
    {
        this.BtnAnswer1.IsEnabled = blnState;
        this.BtnAnswer2.IsEnabled = blnState;
        this.BtnAnswer3.IsEnabled = blnState;
        this.BtnAnswer4.IsEnabled = blnState;

        if (blnState == true)
        {
            this.BtnAnswer1.BackgroundColor = Colors.White;
            this.BtnAnswer2.BackgroundColor = Colors.White;
            this.BtnAnswer3.BackgroundColor = Colors.White;
            this.BtnAnswer4.BackgroundColor = Colors.White;
        }
        else
        {
            this.BtnAnswer1.BackgroundColor = Colors.LightGray;
            this.BtnAnswer2.BackgroundColor = Colors.LightGray;
            this.BtnAnswer3.BackgroundColor = Colors.LightGray;
            this.BtnAnswer4.BackgroundColor = Colors.LightGray;
        }
    }

    private void EndQuestion()
    {
        // After the tenth question the timer stops for good, and Next turns into the score button.
        if (intCurrentQuestion >= 10)
        {
            blnTimerRunning = false;
            LblNext.Text = "Show Score";
        }
        else
        {
            LblNext.Text = "Next >";
        }

        BtnNext.BackgroundColor = Colors.Orange;
        this.EnableAnswerButtons(false);
    }

    private async void UserAnswered(int answerNumber)
    {
        // Set before scoring so the next tick cannot count down or time out a question that has
        // already been answered.
        blnUserAnswered = true;
        this.EndQuestion();

        if (lstChosenQuestions[intCurrentQuestion - 1].AnswerChoices[answerNumber - 1].CorrectAnswer == true)
        {
            // Points are the seconds left at the tap. An answer while the label shows 12 adds 12.
            intScore = intScore + count;

            int intStreakBonus;

            // Streak below 10 gives no bonus, 10 to 29 gives 1, and 30 or more gives 2.
            if (MainPage.objUser.Streak < 10)
            {
                intStreakBonus = 0;
            }
            else if (MainPage.objUser.Streak < 30)
            {
                intStreakBonus = 1;
            }
            else
            {
                intStreakBonus = 2;
            }

            // XP per correct answer is difficulty plus streak bonus. For example, difficulty 3
            // with a streak of 12 adds 4.
            intXP = intXP + intDifficulty + intStreakBonus;

            this.QuestionFrame.BackgroundColor = Colors.LimeGreen;

            if (lstChosenQuestions[intCurrentQuestion - 1].ExplanationText.Length > 0)
            {
                await DisplayAlert("Trivia", lstChosenQuestions[intCurrentQuestion - 1].ExplanationText, "OK");
            }
        }
        else
        {
            this.QuestionFrame.BackgroundColor = Colors.Tomato;
        }

        // The chosen answer's key is stored on the question for GetUserAnswerString. This runs
        // after any trivia alert is closed, and it runs for wrong answers too.
        lstChosenQuestions[intCurrentQuestion - 1].UserAnswerPK = lstChosenQuestions[intCurrentQuestion - 1].AnswerChoices[answerNumber - 1].AnswerPK;
    }

    private string GetUserAnswerString()
    {
        string strUserAnswers = "";
        int intCounter = 1;

        foreach (Question objTheQuestion in lstChosenQuestions)
        {
            // Builds "questionPK,answerPK" pairs joined by semicolons. A semicolon follows each of
            // the first nine pairs only, so ten questions give nine separators and no trailing
            // one.
            strUserAnswers = strUserAnswers + objTheQuestion.QuestionPK.ToString() + "," + objTheQuestion.UserAnswerPK.ToString();

            if (intCounter < 10)
            {
                strUserAnswers = strUserAnswers + ";";
            }

            intCounter = intCounter + 1;
        }

        return strUserAnswers;
    }

    private void BtnNext_Clicked(object sender, EventArgs e)
    {
        // Next acts only once the question is over, either answered or timed out at count 0.
        if ((blnUserAnswered == true) || (count == 0))
        {
            this.ShowAnswerText(false);
            this.QuestionFrame.BackgroundColor = Colors.White;
            BtnNext.BackgroundColor = Colors.Black;

            if (intCurrentQuestion < 10)
            {
                this.ShowCurrentQuestion();
            }
            else
            {
                // After the last question, the score, XP, answer string, challenge key and the
                // other settings go to the results page.
                Navigation.PushAsync(new FinalScorePage(intScore, intDifficulty, intXP, GetUserAnswerString(), intCategory, intLeague.ToString(), blnCategoryCompleted, strChallengeKey, strCoinToken));
                // Removes the entry second from the top of the navigation stack at this moment.
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            }
            // Re-arms the timer ticks for the question that was just shown.
            blnUserAnswered = false;
        }
    }

    private bool IsQuestionAlreadyChosen(Question objChosenQuestion)
    {
        bool blnReturnValue = false;

        // Scans the whole list without stopping early and returns true if any question has the
        // same QuestionPK.
        foreach (Question objQuestion in lstChosenQuestions)
        {
            if (objQuestion.QuestionPK == objChosenQuestion.QuestionPK)
            {
                blnReturnValue = true;
            }
        }
        return blnReturnValue;
    }

    /// <summary>
    /// Setting this changes which list entry every later lookup uses, since lookups index at value
    /// - 1.
    /// </summary>
    public int CurrentQuestion
    {
        get { return intCurrentQuestion; }
        set { intCurrentQuestion = value; }
    }

    private void CheckConnection()
    {
        if (MainPage.objNetConnection.CheckNetConnection() == true)
        {
            // Fades the offline label out over 250 ms when connected and in when not. The
            // continuations do nothing.
            lblConnection.FadeTo(0, 250).ContinueWith(result =>
            {
                
            });
        }
        else
        {
            lblConnection.FadeTo(1, 250).ContinueWith(result =>
            {

            });
        }
    }

    private async Task GetQuestions()
    {
        try
        {
            string strServerResponse;

            // A category above 0 takes priority over head-to-head; otherwise questions are chosen
            // by difficulty alone.
            if (intCategory > 0)
            {
                strServerResponse = await client.GetStringAsync(MainPage.strWebsite + "choose-questionsv2.php?category=" + intCategory);
            }
            else if (blnHeadToHead == true)
            {
                strServerResponse = await client.GetStringAsync(MainPage.strWebsite + "find-challenger.php?session=" + MainPage.objUser.SessionID + "&difficulty=" + intDifficulty);
            }
            else
            {
                strServerResponse = await client.GetStringAsync(MainPage.strWebsite + "choose-questionsv2.php?difficulty=" + intDifficulty);
            }

            // A response whose text before its first comma is "0" counts as no questions, so only
            // the error label is shown.
            if (strServerResponse.Split(',').ToList()[0] == "0")
            {
                lblError.IsVisible = true;
            }
            else
            {
                lblError.IsVisible = false;

                if (blnHeadToHead == true)
                {
                    // Head-to-head responses wrap the question data in "<ChallengeFieldEnd>"
                    // sections: 1 holds the questions, 2 the challenge key and 3 the opponent's
                    // name, and section 0 is not read. An empty name means no opponent was found
                    // yet.
                    List<string> lstTempRecordsAndFields = strServerResponse.Split(new string[] { "<ChallengeFieldEnd>" }, StringSplitOptions.None).ToList();

                    strOtherPlayer = lstTempRecordsAndFields[3];
                    strChallengeKey = lstTempRecordsAndFields[2];
                    strServerResponse = lstTempRecordsAndFields[1];

                    if (strOtherPlayer != "")
                    {
                        await DisplayAlert("Duel Opponent Selected", "Your duel is against " + strOtherPlayer + ". Good luck!", "OK");
                    }
                    else
                    {
                        await DisplayAlert("No Duel Opponent Available", "No opponent is available to duel yet, play now and the next opponent will take up your challenge. Good luck!", "OK");
                    }
                }

                // Records are split by "<RecordEnd>" and fields by "<FieldEnd>", in the order key,
                // question text, explanation and answers. Every piece becomes a question, so an
                // empty or short piece throws and falls to the general catch.
                List<string> lstRecords = strServerResponse.Split(new string[] { "<RecordEnd>" }, StringSplitOptions.None).ToList();
                string[] strFields = new string[] { "<FieldEnd>" };

                List<string> lstFields = new List<string>();

                foreach (string strRecord in lstRecords)
                {
                    lstFields = strRecord.Split(strFields, StringSplitOptions.None).ToList();

                    // Questions parsed before a failure stay in the list. A non-empty list then
                    // stops CheckAndSetConnectionDependentItems from fetching again.
                    objQuestion = new Question(0);
                    objQuestion.QuestionPK = Convert.ToUInt64(lstFields[0]);
                    objQuestion.QuestionText = System.Net.WebUtility.HtmlDecode(lstFields[1]);
                    objQuestion.ExplanationText = System.Net.WebUtility.HtmlDecode(lstFields[2]);

                    List<string> lstAnswers = lstFields[3].Split(new string[] { "<AnswerRecordEnd>" }, StringSplitOptions.None).ToList();
                    List<string> lstAnswerFields = new List<string>();

                    foreach (string strAnswer in lstAnswers)
                    {
                        // Each answer is key, text and a flag, where only "1" marks the correct
                        // choice.
                        lstAnswerFields = strAnswer.Split(new string[] { "<AnswerFieldEnd>" }, StringSplitOptions.None).ToList();

                        objAnswer = new Answer(0);
                        objAnswer.AnswerPK = Convert.ToUInt64(lstAnswerFields[0]);
                        objAnswer.AnswerText = System.Net.WebUtility.HtmlDecode(lstAnswerFields[1]);

                        // Any flag other than "1", including an empty string, leaves the answer
                        // marked wrong.
                        if (lstAnswerFields[2] == "1")
                        {
                            objAnswer.CorrectAnswer = true;
                        }
                        else
                        {
                            objAnswer.CorrectAnswer = false;
                        }

                        objQuestion.AnswerChoices.Add(objAnswer);
                    }

                    lstChosenQuestions.Add(objQuestion);
                }
            }
        }
        catch (IOException)
        {
            // File and web I/O failures are reported as offline. Other failures, including
            // HttpClient request errors and parse errors, get the generic message below.
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
        }
        catch (System.Net.WebException)
        {
            await DisplayAlert("No Connection", "You are offline. Please retry when you have an Internet connection.", "OK");
        }
        catch (Exception)
        {
            await DisplayAlert("Error", "There was an error connecting to the server, please try again later.", "OK");
        }
    }

    private async void CheckAndSetConnectionDependentItems()
    {
        // Runs on every appearance and every connectivity change. The empty-list check and the
        // fetch in progress keep questions from being fetched twice, so reconnecting mid-quiz does
        // not reload them.
        if ((lstChosenQuestions.Count() < 1) && (blnGettingQuestions == false) && (MainPage.objNetConnection.CheckNetConnection() == true))
        {
            // The flag stays false after a failed fetch, because GetQuestions handles its own
            // errors and returns normally. The next connectivity change can therefore retry.
            blnGettingQuestions = true;
            await GetQuestions();
            blnGettingQuestions = false;

            // Shows the first question only if parsing produced at least one; an error response
            // leaves the page empty.
            if (lstChosenQuestions.Count() > 0)
            {
                this.ShowCurrentQuestion();
            }
        }
    }

    private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        // Updates the offline label first, then tries a fetch if no questions have loaded yet.
        CheckConnection();
        CheckAndSetConnectionDependentItems();
    }
}
