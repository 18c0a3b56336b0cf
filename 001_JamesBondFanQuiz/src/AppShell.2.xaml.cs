namespace JamesBondFanQuiz
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Builds the flyout with its single Home entry for the main page.
            InitializeComponent();
        }
    }
}
