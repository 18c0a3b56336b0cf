/*
 * Starts the app on the main page inside a navigation stack.
 */
namespace JamesBondFanQuiz
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
