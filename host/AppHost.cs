// Stand-in for the Android platform, which can't run here: it starts the real app through
// MauiProgram.CreateMauiApp, headless, on a single-thread run loop, gives the platform's services
// (connectivity, launcher, share, device info, alerts), shows the top page as text and takes a user's
// taps and typing as commands. See the README for the commands.
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Plugin.LocalNotification;

namespace JamesBondFanQuiz.Host
{
    public class AppHost
    {
        readonly TextWriter output;
        /// <summary>
        /// Alerts in the order they opened; accept and cancel answer the oldest one first.
        /// </summary>
        readonly List<(AlertArguments Alert, TaskCompletionSource<bool> Answer)> alerts = new();
        readonly HostConnectivity connectivity = new HostConnectivity();
        RunLoop loop;
        Application app;

        public AppHost(TextWriter output) => this.output = output;

        void Print(string line)
        {
            // Print is called from the loop, from timers and from notification events, so lines
            // must not interleave.
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        /// <summary>Starts the app and shows its first page; serverAddress, when given, is MainPage.strWebsite.</summary>
        public void Start(string serverAddress)
        {
            // Before anything touches MainPage: its static fields read the app-data folder once.
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            if (serverAddress != null)
            {
                MainPage.strWebsite = serverAddress;
                // One request ahead, so the first of the app's requests starts as quickly as the others
                // (the run loop counts requests in flight to know when a reply is still due).
                try { new HttpClient().GetStringAsync(serverAddress + "warm-up").Wait(10000); } catch (Exception) { }
            }
            // Errors from posted actions are printed, and the loop goes on with the next action.
            loop = new RunLoop(e => Print("error: " + e.GetType().Name + ": " + e.Message));
            // Set before the app is built, so MAUI's dispatcher and timers are this loop.
            DispatcherProvider.SetCurrent(loop);
            LocalNotificationCenter.Current.NotificationScheduled += n =>
                Print("notification " + n.NotificationId + ": " + n.Title + " | " + n.Description + " | at " + n.Schedule.NotifyTime);
            // The app is built on the loop thread, which makes that thread its main thread.
            loop.Invoke(() =>
            {
                // Named font sizes (Micro 10, Small 12, Medium 16, Large 20, anything else 14)
                // come from FontSizes.
                DependencyService.Register<IFontNamedSizeService, FontSizes>();
                var mauiApp = MauiProgram.CreateMauiApp(builder =>
                {
                    builder.Services.AddSingleton<IConnectivity>(connectivity);
                    builder.Services.AddSingleton<ILauncher>(new HostLauncher(this));
                    builder.Services.AddSingleton<IShare>(new HostShare(this));
                    builder.Services.AddSingleton<IDeviceInfo>(new HostDeviceInfo());
                    builder.Services.AddSingleton<IAnimationManager>(new AnimationManager(new LoopTicker(loop)));
                    // An alert's task completes only when an accept or cancel command answers it.
                    builder.Services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (Func<Page, AlertArguments, Task<bool>>)ShowAlert);
                });
                app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
                // Windows and pages get a stub handler as they join the tree; one that already has
                // a handler keeps it, and other views get none.
                app.DescendantAdded += (s, e) =>
                {
                    if (e.Element is Window window && window.Handler == null)
                    {
                        var handler = new WindowHandlerStub();
                        handler.SetMauiContext(new MauiContext(mauiApp.Services));
                        window.Handler = handler;
                    }
                    else if (e.Element is Page page && page.Handler == null)
                    {
                        var handler = new PageHandlerStub();
                        handler.SetMauiContext(new MauiContext(mauiApp.Services));
                        page.Handler = handler;
                    }
                };
                ((IApplication)app).CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
            });
            // Start returns once the first page has loaded and the loop is idle, or after
            // WaitIdle's 30 seconds.
            loop.WaitIdle();
        }

        Task<bool> ShowAlert(Page page, AlertArguments alert)
        {
            var answer = new TaskCompletionSource<bool>();
            alerts.Add((alert, answer));
            // Only the buttons the alert has are listed; a multi-line message goes on one line.
            Print("alert: " + alert.Title + " | " + alert.Message?.Replace("\n", " ").Replace("\r", "") + " | " + string.Join(" / ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)));
            return answer.Task;
        }

        /// <summary>Runs one command line, then waits until the app is idle.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            if (line == "")
                return;
            Print("> " + line);
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line[..space];
            // The first word is the command and the rest its argument: "type name James Bond"
            // gives "type" and "name James Bond".
            var argument = space < 0 ? "" : line[(space + 1)..].Trim();
            if (command == "wait")
            {
                // Sleeps on the caller's thread, so the loop keeps running timers and replies
                // meanwhile.
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, System.Globalization.CultureInfo.InvariantCulture)));
            }
            else
            {
                loop.Invoke(() =>
                {
                    // Caught here so one bad command prints an error and never reaches Invoke as
                    // an exception.
                    try { Run(command, argument); }
                    catch (Exception e) { Print("error: " + e.GetType().Name + ": " + e.Message); }
                });
            }
            loop.WaitIdle();
        }

        void Run(string command, string argument)
        {
            switch (command)
            {
                case "show":
                    Show();
                    break;
                case "tap":
                    Tap(argument);
                    break;
                case "type":
                {
                    var space = argument.IndexOf(' ');
                    // The first word names the field and the rest is its text; "type name" alone
                    // empties it.
                    Use<Entry>(space < 0 ? argument : argument[..space], "a text field", field => field.Text = space < 0 ? "" : argument[(space + 1)..]);
                    break;
                }
                case "check":
                    Use<CheckBox>(argument, "a check box", checkBox => checkBox.IsChecked = !checkBox.IsChecked);
                    break;
                case "toggle":
                    Use<Switch>(argument, "a switch", toggle => toggle.IsToggled = !toggle.IsToggled);
                    break;
                case "accept":
                case "cancel":
                    if (alerts.Count == 0)
                    {
                        Print("refused: no alert is open");
                        break;
                    }
                    var (alert, answer) = alerts[0];
                    alerts.RemoveAt(0);
                    // Accept on an alert without an accept button answers false, as cancel does.
                    answer.SetResult(command == "accept" && alert.Accept != null);
                    break;
                case "back":
                    // Back works only when the window's page is a NavigationPage with more than
                    // its root page.
                    var navigation = app.Windows[0].Page as NavigationPage;
                    if (navigation?.Navigation.NavigationStack.Count > 1)
                        navigation.PopAsync();
                    else
                        Print("refused: nothing to go back to");
                    break;
                case "offline":
                case "online":
                    // ConnectivityChanged is raised even when the state does not change.
                    connectivity.Set(command == "online");
                    break;
                default:
                    Print("refused: unknown command " + command);
                    break;
            }
        }

        // ---- what is on the screen ----

        class Item
        {
            public string Kind, Name, Text;
            public object Target;
        }

        /// <summary>
        /// Goes down through nested navigation and tab pages; tabbed ends as the innermost
        /// TabbedPage on the way.
        /// </summary>
        Page TopPage(out TabbedPage tabbed)
        {
            tabbed = null;
            var page = app.Windows[0].Page;
            while (true)
            {
                if (page is NavigationPage navigation)
                    page = navigation.CurrentPage;
                else if (page is TabbedPage tabs)
                    page = (tabbed = tabs).CurrentPage;
                else
                    return page;
            }
        }

        List<Item> Screen(out Page page)
        {
            page = TopPage(out var tabbed);
            // Names come from the pages' fields; reference equality keeps distinct elements apart
            // even when Equals says they match, and the tabbed page's field names win.
            var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            foreach (var owner in new object[] { tabbed, page }.Where(o => o != null))
                foreach (var field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (field.GetValue(owner) is BindableObject element && !names.ContainsKey(element))
                        names[element] = field.Name;
            var items = new List<Item>();
            if (tabbed != null)
                foreach (var tab in tabbed.Children)
                    items.Add(new Item { Kind = "tab", Name = tab.Title, Text = tab.Title + (tab == tabbed.CurrentPage ? " (selected)" : ""), Target = tab });
            foreach (var toolbarItem in page.ToolbarItems)
                items.Add(new Item { Kind = "toolbar", Name = names.GetValueOrDefault(toolbarItem), Text = toolbarItem.Text + (toolbarItem.IsEnabled ? "" : " (disabled)"), Target = toolbarItem });
            Walk((page as ContentPage)?.Content, names, items);
            return items;
        }

        static bool HasTap(Element element) => element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        void Walk(Element element, Dictionary<object, string> names, List<Item> items)
        {
            // A hidden element is skipped with its whole subtree.
            if (element == null || element is VisualElement visual && (!visual.IsVisible || visual.Opacity <= 0))
                return;
            var name = names.GetValueOrDefault(element);
            switch (element)
            {
                case Label label:
                    items.Add(new Item { Kind = "label", Name = name, Text = label.Text, Target = label });
                    break;
                case Button button:
                    items.Add(new Item { Kind = "button", Name = name, Text = button.Text + State(button), Target = button });
                    break;
                case Entry entry:
                    items.Add(new Item { Kind = "entry", Name = name, Text = entry.Text + " [" + entry.Placeholder + "]", Target = entry });
                    break;
                case CheckBox checkBox:
                    items.Add(new Item { Kind = "checkbox", Name = name, Text = checkBox.IsChecked ? "[x]" : "[ ]", Target = checkBox });
                    break;
                case Switch toggle:
                    items.Add(new Item { Kind = "switch", Name = name, Text = toggle.IsToggled ? "on" : "off", Target = toggle });
                    break;
                // An image is listed only when a field names it or it takes a tap.
                case Image image when name != null || HasTap(image):
                    items.Add(new Item { Kind = "image", Name = name, Text = (image.Source as FileImageSource)?.File + State(image), Target = image });
                    break;
                // List items come from the template, and the return keeps the list's own visual
                // children from being walked as well.
                case ItemsView itemsView:
                    foreach (var value in itemsView.ItemsSource ?? Array.Empty<object>())
                        Walk(Realise(itemsView, itemsView.ItemTemplate, value), names, items);
                    return;
                case ListView listView:
                    foreach (var value in listView.ItemsSource ?? Array.Empty<object>())
                        Walk(Realise(listView, listView.ItemTemplate, value), names, items);
                    return;
            }
            // Images were listed above, so this adds any other element with a tap recognizer.
            if (!(element is Image) && HasTap(element))
                items.Add(new Item { Kind = "tappable", Name = name, Text = Colour(element) + State((View)element), Target = element });
            else if (element is Frame or Border && name != null)
                items.Add(new Item { Kind = "frame", Name = name, Text = Colour(element), Target = element });
            // Children are walked after a label, button or entry too, since those cases break
            // rather than return.
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
                Walk(child, names, items);
        }

        // Items of a list, made from its template with the item as BindingContext, kept so a tap finds them again.
        readonly Dictionary<(object, object), View> realised = new();

        View Realise(Element list, DataTemplate template, object value)
        {
            if (!realised.TryGetValue((list, value), out var view))
            {
                var content = (template is DataTemplateSelector selector ? selector.SelectTemplate(value, list) : template).CreateContent();
                view = content is ViewCell cell ? cell.View : (View)content;
                view.BindingContext = value;
                // With the list as Parent, Refusal goes on up through the list's own visibility
                // and enabled state.
                view.Parent = list;
                realised[(list, value)] = view;
            }
            return view;
        }

        static string Colour(Element element) => (element as VisualElement)?.BackgroundColor?.ToHex() ?? "";

        /// <summary>
        /// Hidden is left out because Walk never lists a hidden element.
        /// </summary>
        static string State(VisualElement element) =>
            Refusal(element) is string why && !why.Contains("hidden") ? " (" + why + ")" : "";

        /// <summary>Why a finger can't use this element: hidden, disabled or InputTransparent (here or above it); null when it can.</summary>
        static string Refusal(Element element)
        {
            // The nearest reason wins, checking hidden, then disabled, then InputTransparent, and
            // the page itself is not checked.
            for (var e = element; e != null && e is not Page; e = e.Parent)
            {
                if (e is VisualElement v)
                {
                    if (!v.IsVisible || v.Opacity <= 0)
                        return "hidden";
                    if (!v.IsEnabled)
                        return "disabled";
                    if (v.InputTransparent)
                        return "InputTransparent";
                }
            }
            return null;
        }

        void Show()
        {
            var items = Screen(out var page);
            var text = new StringBuilder();
            text.AppendLine("== " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title));
            foreach (var item in items)
                text.AppendLine("  " + item.Kind + (item.Name != null && item.Kind != "tab" ? " " + item.Name : "") + ": " + item.Text?.Replace("\r", "").Replace("\n", " | "));
            text.Append("==");
            Print(text.ToString());
        }

        Item Find(string nameOrText)
        {
            var items = Screen(out _);
            // A field name is matched first, then the text of a button, label or toolbar item;
            // other items match only by name, and the first match in screen order is taken.
            var found = items.FirstOrDefault(i => i.Name == nameOrText)
                ?? items.FirstOrDefault(i => (i.Target as Button)?.Text == nameOrText || (i.Target as Label)?.Text == nameOrText
                    || (i.Target as ToolbarItem)?.Text == nameOrText);
            if (found == null)
                Print("refused: " + nameOrText + " is not on the screen");
            return found;
        }

        /// <summary>The item's element, or null (with a line saying why) when a finger can't use it.</summary>
        object Usable(Item item)
        {
            if (item?.Target is Element element && Refusal(element) is string why)
            {
                Print("refused: " + (item.Name ?? item.Text) + " is " + why);
                return null;
            }
            return item?.Target;
        }

        /// <summary>Acts on the named element when it is a usable T.</summary>
        void Use<T>(string name, string what, Action<T> act) where T : class
        {
            var target = Usable(Find(name));
            if (target is T typed)
                act(typed);
            else if (target != null)
                Print("refused: " + name + " is not " + what);
        }

        void Tap(string nameOrText)
        {
            var item = Find(nameOrText);
            if (item == null)
                return;
            switch (item.Target)
            {
                // Tabs switch without the Refusal check, and toolbar items are checked only for
                // IsEnabled.
                case Page tab:
                    ((TabbedPage)tab.Parent).CurrentPage = tab;
                    return;
                case ToolbarItem toolbarItem:
                    if (!toolbarItem.IsEnabled)
                        Print("refused: " + nameOrText + " is disabled");
                    else
                        ((IMenuItemController)toolbarItem).Activate();
                    return;
            }
            if (Usable(item) is not Element target)
                return;
            if (target is Button button)
            {
                ((IButtonController)button).SendClicked();
                return;
            }
            var view = target as View;
            // A tap on an element without a recognizer goes to the nearest view above it that has
            // one, such as a label inside a tappable frame.
            while (view != null && !HasTap(view))
                view = view.Parent as View;
            if (view == null)
            {
                Print("refused: " + nameOrText + " takes no tap");
                return;
            }
            // SendTapped is internal in MAUI: a finger's tap reaches it through the platform.
            var sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The view goes first; every other parameter takes its default or null, so the call
            // fits whatever extra parameters there are.
            var arguments = sendTapped.GetParameters().Select((p, i) => i == 0 ? view : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
            foreach (var recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                sendTapped.Invoke(recognizer, arguments);
        }

        // ---- the platform's services ----

        class HostConnectivity : IConnectivity
        {
            public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;
            /// <summary>
            /// WiFi is the only profile, and there is none while offline.
            /// </summary>
            public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkAccess == NetworkAccess.Internet ? new[] { ConnectionProfile.WiFi } : Array.Empty<ConnectionProfile>();
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

            public void Set(bool online)
            {
                NetworkAccess = online ? NetworkAccess.Internet : NetworkAccess.None;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
            }
        }

        class HostLauncher : ILauncher
        {
            readonly AppHost host;
            public HostLauncher(AppHost host) => this.host = host;
            /// <summary>
            /// Any URI can be opened; opening only prints it.
            /// </summary>
            public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
            public Task<bool> OpenAsync(Uri uri)
            {
                host.Print("opened: " + uri);
                return Task.FromResult(true);
            }
            /// <summary>
            /// Files never open, and file shares below do nothing.
            /// </summary>
            public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(false);
            public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
        }

        class HostShare : IShare
        {
            readonly AppHost host;
            public HostShare(AppHost host) => this.host = host;
            public Task RequestAsync(ShareTextRequest request)
            {
                host.Print("shared: " + request.Text?.Replace("\r", "").Replace("\n", " "));
                return Task.CompletedTask;
            }
            public Task RequestAsync(ShareFileRequest request) => Task.CompletedTask;
            public Task RequestAsync(ShareMultipleFilesRequest request) => Task.CompletedTask;
        }

        class HostDeviceInfo : IDeviceInfo
        {
            public string Model => "host";
            public string Manufacturer => "host";
            public string Name => "host";
            /// <summary>
            /// The app sees a virtual Android 14 phone.
            /// </summary>
            public string VersionString => "14";
            public Version Version => new Version(14, 0);
            public DevicePlatform Platform => DevicePlatform.Android;
            public DeviceIdiom Idiom => DeviceIdiom.Phone;
            public DeviceType DeviceType => DeviceType.Virtual;
        }

        /// <summary>Animation frames (the pages' fades) come from a timer on the run loop.</summary>
        class LoopTicker : ITicker
        {
            readonly IDispatcherTimer timer;

            public LoopTicker(RunLoop loop)
            {
                timer = loop.CreateTimer();
                // 16 ms is about 60 frames a second, matching MaxFps.
                timer.Interval = TimeSpan.FromMilliseconds(16);
                timer.Tick += (s, e) => Fire?.Invoke();
            }

            public bool IsRunning => timer.IsRunning;
            public bool SystemEnabled => true;
            public int MaxFps { get; set; } = 60;
            public Action Fire { get; set; }
            public void Start() => timer.Start();
            public void Stop() => timer.Stop();
        }

        class FontSizes : IFontNamedSizeService
        {
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 16, NamedSize.Large => 20, _ => 14,
            };
        }

        class WindowHandlerStub : ElementHandler<IWindow, object>
        {
            /// <summary>
            /// An empty mapper means no window property reaches the platform object.
            /// </summary>
            public WindowHandlerStub() : base(new PropertyMapper<IWindow, WindowHandlerStub>()) { }
            protected override object CreatePlatformElement() => new object();
        }

        class PageHandlerStub : ViewHandler<IView, object>
        {
            static readonly CommandMapper<IView, PageHandlerStub> commands = new CommandMapper<IView, PageHandlerStub>
            {
                ["RequestNavigation"] = (handler, view, request) => ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request).NavigationStack),
            };

            public PageHandlerStub() : base(new PropertyMapper<IView, PageHandlerStub>(), commands) { }
            protected override object CreatePlatformView() => new object();
        }
    }
}
