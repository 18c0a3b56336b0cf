/*
 * Builds the app's Shell from XAML and maps eleven route names to page types, letting Shell
 * navigation by name create those pages.
 */
using JamesBondFanQuiz.Pages;

namespace JamesBondFanQuiz
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // The navigation string must match a name here exactly; names registered neither here
            // nor in the XAML cannot be resolved.
            Routing.RegisterRoute("quizgame", typeof(QuizGame));
            Routing.RegisterRoute("quizreview", typeof(QuizReview));
            Routing.RegisterRoute("about", typeof(AboutPage));
            Routing.RegisterRoute("help", typeof(Help));
            Routing.RegisterRoute("achievements", typeof(AchievementsPage));
            Routing.RegisterRoute("startoptions", typeof(StartOptions));
            Routing.RegisterRoute("promotion", typeof(Promotion));
            Routing.RegisterRoute("bookmarks", typeof(BookmarksPage));
            Routing.RegisterRoute("adminpage", typeof(AdminPage));
            Routing.RegisterRoute("finalResult", typeof(FinalResult));
            Routing.RegisterRoute("statistics", typeof(StatisticsPage));
        }
    }
}
