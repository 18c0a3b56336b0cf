/*
 * Loads the shared style resources defined in the matching XAML file.
 */
namespace JamesBondFanQuiz.Resources.Styles;

public partial class Styles : ResourceDictionary
{
	public Styles()
	{
		InitializeComponent();
	}
}
