// Stand-in for Syncfusion's SfTabView (a paid control that NuGet does not serve here), with the members
// ScoresPage.xaml sets: it shows a row of tab titles and the selected tab's content; tapping a title
// selects that tab.
using System.Collections.ObjectModel;

namespace Syncfusion.XForms.TabView
{
    public enum TabDisplayMode { Text, Image, ImageWithText }

    public class SelectionIndicatorSettings : BindableObject
    {
        public Color Color { get; set; }
    }

    public class SfTabItem : BindableObject
    {
        string title;
        View content;

        internal event EventHandler Changed;

        public string Title { get => title; set { title = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public View Content { get => content; set { content = value; Changed?.Invoke(this, EventArgs.Empty); } }
        /// <summary>
        /// TitleFontSize, the three colours and IconFont are only stored in this stub and leave the
        /// header buttons unstyled, unlike Syncfusion's, which applies them to the tab headers.
        /// </summary>
        public double TitleFontSize { get; set; }
        public Color SelectionColor { get; set; }
        public Color FontIconFontColor { get; set; }
        public Color TitleFontColor { get; set; }
        public string IconFont { get; set; }
    }

    public class SfTabView : ContentView
    {
        readonly StackLayout headers = new StackLayout { Orientation = StackOrientation.Horizontal };
        readonly ContentView selected = new ContentView();

        public SfTabView()
        {
            Items.CollectionChanged += (s, e) =>
            {
                foreach (SfTabItem item in e.NewItems ?? new SfTabItem[0])
                    item.Changed += (s2, e2) => Rebuild();
                Rebuild();
            };
            Content = new StackLayout { Children = { headers, selected } };
        }

        public ObservableCollection<SfTabItem> Items { get; } = new ObservableCollection<SfTabItem>();
        public int SelectedIndex { get; private set; }
        /// <summary>
        /// Nothing reads EnableSwiping in this stub, so swiping never changes tabs, unlike
        /// Syncfusion's, where it moves between tabs.
        /// </summary>
        public bool EnableSwiping { get; set; }
        public int VisibleHeaderCount { get; set; }
        public TabDisplayMode DisplayMode { get; set; }
        public SelectionIndicatorSettings SelectionIndicatorSettings { get; set; }

        void Rebuild()
        {
            headers.Children.Clear();
            for (var i = 0; i < Items.Count; i++)
            {
                var index = i;
                var header = new Button { Text = Items[i].Title, IsEnabled = i != SelectedIndex };
                header.Clicked += (s, e) => { SelectedIndex = index; Rebuild(); };
                headers.Children.Add(header);
            }
            selected.Content = SelectedIndex < Items.Count ? Items[SelectedIndex].Content : null;
        }
    }
}
