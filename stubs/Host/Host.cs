// Stands in for the phone's screen, touch input and the Android platform code around Forms (the renderers and
// MainActivity): shows the top page as text after each command, turns commands into the events a renderer
// raises, and receives the messages the platform handles (dialogs, ad image, progress spinner, tab badges,
// location permission).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MobileTechnician;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    public static class Host
    {
        sealed class Item
        {
            public Element Element;
            public string Name;
            public int Group, Row;
        }

        static readonly object Subscriber = new object();
        static readonly StringBuilder log = new StringBuilder();
        static readonly List<object> dialogs = new List<object>();    // AlertArguments / ActionSheetArguments, oldest first
        static readonly Dictionary<int, int> badges = new Dictionary<int, int>();
        static string spinner;
        static List<Item> items = new List<Item>();
        static List<Page> shown = new List<Page>();

        /// <summary>Quiet time that counts as idle, and the longest wait for idle (MT_IDLE_TIMEOUT seconds, default 30).</summary>
        public static int QuietMs = 250;
        public static int MaxWaitMs = int.Parse(Devices.Env("MT_IDLE_TIMEOUT", "30")) * 1000;

        /// <summary>Adds a line to what the next command returns (before the screen).</summary>
        public static void Log(string line)
        {
            lock (log) log.AppendLine(line);
        }

        /// <summary>Makes the application on the main thread, starts it, and returns the first screen.</summary>
        public static string Start(Func<Application> createApp)
        {
            if (Platform.Loop == null)
                throw new InvalidOperationException("Platform.Init first");
            Platform.Loop.Invoke(() =>
            {
                lock (dialogs) dialogs.Clear();
                badges.Clear();
                spinner = null;
                shown = new List<Page>();
                items = new List<Item>();
                createApp().SendStart();
                return 0;
            });
            return Screen();
        }

        /// <summary>Starts at a page: a plain Application whose MainPage is a NavigationPage of it.</summary>
        public static string Start(Func<Page> createPage) =>
            Start(() => new Application { MainPage = new NavigationPage(createPage()) });

        /// <summary>Runs one command, waits until the main loop is idle, and returns what was printed and the screen.</summary>
        public static string Execute(string command)
        {
            var reply = Platform.Loop.Invoke(() => Command(command.Trim()));
            if (reply == "(quit)")
            {
                Wait();
                return TakeLog() + reply + Environment.NewLine;
            }
            if (reply != null)
                Log(reply);
            return Screen();
        }

        /// <summary>Waits until idle and returns what was printed and the screen.</summary>
        public static string Screen()
        {
            bool idle = Wait();
            var screen = Platform.Loop.Invoke(Render);
            return TakeLog() + (idle ? "" : "(still busy after " + MaxWaitMs / 1000 + " s)" + Environment.NewLine) + screen;
        }

        /// <summary>The start program's loop: the first screen, then one command a line until quit or the end of input.</summary>
        public static void Run(Func<Application> createApp, TextReader input, TextWriter output)
        {
            output.Write(Start(createApp));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#"))
                    continue;
                output.WriteLine("> " + line);
                output.Write(Execute(line));
                output.Flush();
                if (line == "quit")
                    return;
            }
            output.Write(Execute("quit"));
        }

        static bool Wait() => Platform.Loop.WaitIdle(QuietMs, MaxWaitMs, () => { lock (dialogs) return dialogs.Count > 0; });

        static string TakeLog()
        {
            lock (log)
            {
                var text = log.ToString();
                log.Clear();
                return text;
            }
        }

        internal static string OneLine(string text) => (text ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n");

        #region Messages

        internal static void Subscribe()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (page, args) => { lock (dialogs) dialogs.Add(args); });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (page, args) => { lock (dialogs) dialogs.Add(args); });

            // MainPage sends these.
            SubscribeTo<SortedDictionary<string, string>>("image_dialog",
                m => Log("[ad] image=" + m["image"] + (!Path.IsPathRooted(m["image"]) || File.Exists(m["image"]) ? "" : " (missing)") + " link=" + m["uri"]));
            SubscribeTo<SortedDictionary<string, string>>("spinner_progress_dialog", m =>
            {
                spinner = m["visible"] == "1" ? OneLine(m["msg"]) : null;
                if (spinner != null)
                    Log("[progress] " + spinner);
            });
            SubscribeTo<SortedDictionary<string, string>>("ChangeTabBadge",
                m => badges[int.Parse(m["tabId"])] = int.Parse(m["visible"]));
            // The sender asks and goes on; the user grants.
            SubscribeTo<Globals.PermissionID>("GetLocationPermission", id => Log("[permission] " + id + " granted"));
        }

        static void SubscribeTo<TArgs>(string message, Action<TArgs> handler) =>
            MessagingCenter.Subscribe<MainPage, TArgs>(Subscriber, message, (s, args) => handler(args));

        #endregion

        #region Pages

        // From the top modal (or the main page) down through tabs and navigation to the page shown.
        static List<Page> Chain()
        {
            var chain = new List<Page>();
            var main = Application.Current?.MainPage;
            if (main == null)
                return chain;
            var modals = main.Navigation.ModalStack;
            for (var page = modals.Count > 0 ? modals[modals.Count - 1] : main; page != null;)
            {
                chain.Add(page);
                page = page is NavigationPage nav ? nav.CurrentPage
                    : page is MultiPage<Page> multi ? multi.CurrentPage
                    : page is FlyoutPage flyout ? flyout.Detail : null;
            }
            return chain;
        }

        static IEnumerable<Page> WithChildren(Page page) =>
            new[] { page }.Concat(((IElementController)page).LogicalChildren.OfType<Page>().SelectMany(WithChildren));

        // What a renderer does when pages come and go: enable them, and raise Disappearing/Appearing for the
        // pages that left or entered the shown chain. Runs on the main thread whenever its queue runs empty.
        internal static void PageCheck()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return;
            foreach (var page in new[] { main }.Concat(main.Navigation.ModalStack).SelectMany(WithChildren))
                if (!page.IsPlatformEnabled)
                    page.IsPlatformEnabled = true;
            var chain = Chain();
            if (chain.SequenceEqual(shown))
                return;
            var old = shown;
            shown = chain;
            foreach (var page in Enumerable.Reverse(old).Where(p => !chain.Contains(p)))
                page.SendDisappearing();
            foreach (var page in chain.Where(p => !old.Contains(p)))
                page.SendAppearing();
        }

        #endregion

        #region Screen

        static string Render()
        {
            items = new List<Item>();
            var chain = Chain();
            if (chain.Count == 0)
                return "(no page)" + Environment.NewLine;
            var top = chain[chain.Count - 1];
            var names = top.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => typeof(Element).IsAssignableFrom(f.FieldType))
                .Select(f => (Element: f.GetValue(top) as Element, f.Name)).Where(x => x.Element != null)
                .GroupBy(x => x.Element).ToDictionary(g => g.Key, g => g.First().Name);
            var sb = new StringBuilder();
            bool canGoBack = top.Navigation.NavigationStack.Count > 1 || top.Navigation.ModalStack.Count > 0;
            sb.AppendLine("== " + top.Title + " ==" + (canGoBack ? "  [back]" : ""));
            foreach (var item in top.ToolbarItems)
                Add(sb, item, null, "toolbar", item.Text ?? item.IconImageSource?.ToString());
            if (top is ContentPage content && content.Content != null)
                Walk(sb, content.Content, names, top);

            var tabs = chain.OfType<TabbedPage>().FirstOrDefault();
            if (tabs != null)
                sb.AppendLine("tabs: " + string.Join(" | ", tabs.Children.Select((page, i) =>
                {
                    var title = (i + 1) + " " + page.Title + (badges.TryGetValue(i, out int badge) && badge > 0 ? " (" + badge + ")" : "");
                    return page == tabs.CurrentPage ? "*" + title + "*" : title;
                })));
            if (spinner != null)
                sb.AppendLine("PROGRESS: " + spinner);
            object dialog;
            int more;
            lock (dialogs)
            {
                dialog = dialogs.FirstOrDefault();
                more = dialogs.Count - 1;
            }
            if (dialog is AlertArguments alert)
                sb.AppendLine("ALERT \"" + alert.Title + "\": " + OneLine(alert.Message) + "  buttons: "
                    + string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)));
            else if (dialog is ActionSheetArguments sheet)
                sb.AppendLine("ACTION SHEET \"" + sheet.Title + "\": " + string.Join(" | ", SheetOptions(sheet)));
            if (more > 0)
                sb.AppendLine("(" + more + " more dialog(s) waiting)");
            return sb.ToString();
        }

        static void Add(StringBuilder sb, Element element, string name, string kind, string text, int group = -1, int row = -1)
        {
            items.Add(new Item { Element = element, Name = name, Group = group, Row = row });
            bool disabled = element is VisualElement ve && !ve.IsEnabled;
            sb.AppendLine(items.Count + ". " + kind + (name != null ? " " + name : "") + ": " + text + (disabled ? " (disabled)" : ""));
        }

        static bool Tappable(Element e) => e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static void Walk(StringBuilder sb, Element e, Dictionary<Element, string> names, Page page)
        {
            if (e is VisualElement visual && !visual.IsVisible)
                return;
            var name = string.IsNullOrEmpty(e.StyleId) ? (names.TryGetValue(e, out var n) ? n : null) : e.StyleId;
            switch (e)
            {
                case Label label:
                    var text = label.Text ?? label.FormattedText?.ToString();
                    if (!string.IsNullOrEmpty(text) || Tappable(label))
                        Add(sb, e, name, "label", OneLine(text));
                    return;
                case Button button:
                    Add(sb, e, name, "button", string.IsNullOrEmpty(button.Text) && button.ImageSource != null ? "[" + button.ImageSource + "]" : OneLine(button.Text));
                    return;
                case Entry entry:
                    Add(sb, e, name, "entry", "\"" + entry.Text + "\"" + (string.IsNullOrEmpty(entry.Placeholder) ? "" : " (" + entry.Placeholder + ")"));
                    return;
                case SearchBar search:
                    Add(sb, e, name, "search", "\"" + search.Text + "\"" + (string.IsNullOrEmpty(search.Placeholder) ? "" : " (" + search.Placeholder + ")"));
                    return;
                case Picker picker:
                    Add(sb, e, name, "picker", string.Join(" | ", picker.Items.Select((s, i) => i == picker.SelectedIndex ? "*" + i + " " + s + "*" : i + " " + s)));
                    return;
                case Switch toggle:
                    Add(sb, e, name, "switch", toggle.IsToggled ? "on" : "off");
                    return;
                case CheckBox check:
                    Add(sb, e, name, "check", check.IsChecked ? "on" : "off");
                    return;
                case Slider slider:
                    Add(sb, e, name, "slider", slider.Value + " (" + slider.Minimum + ".." + slider.Maximum + ")");
                    return;
                case SegmentedControl segments:
                    Add(sb, e, name, "segments", string.Join(" | ", segments.Children.Select((o, i) => i == segments.SelectedIndex ? "*" + i + " " + o.Text + "*" : i + " " + o.Text))
                        + (segments.SelectedValue != null ? " (value " + segments.SelectedValue + ")" : ""));
                    return;
                case ListView list:
                    Rows(sb, list, name);
                    return;
                case WebView web:
                    var source = (web as CustomWebView)?.Uri ?? (web.Source as UrlWebViewSource)?.Url ?? (web.Source != null ? "(html)" : "(none)");
                    var file = source.StartsWith("file://") ? new Uri(source).LocalPath : source;
                    // A relative path is the app's, under its local root folder (where PdfViewPage checks it).
                    if (web is CustomWebView { Uri: not null } && !Path.IsPathRooted(file) && !file.Contains("://"))
                        file = Path.Combine(AwsUtility.GetLocalRootFolder(), file);
                    Add(sb, e, name, "web", source + (Path.IsPathRooted(file) ? (File.Exists(file) ? " (exists)" : " (missing)") : ""));
                    return;
                case SKCanvasView canvas:
                    var (w, h) = Devices.Screen;
                    // A canvas with no size request gets the whole MT_SCREEN size; on a phone its
                    // size comes from the room its parent layout gives it.
                    canvas.Layout(new Rectangle(0, 0, canvas.WidthRequest > 0 ? canvas.WidthRequest : w, canvas.HeightRequest > 0 ? canvas.HeightRequest : h));
                    canvas.InvalidateSurface();
                    var folder = Directory.CreateDirectory(Path.Combine(Platform.DataFolder, "screen")).FullName;
                    var png = canvas.SaveSnapshot(Path.Combine(folder, page.GetType().Name + "." + (name ?? "canvas" + (items.Count + 1)) + ".png"));
                    Add(sb, e, name, "canvas", png ?? "(nothing drawn)");
                    return;
            }
            if (Tappable(e))
                Add(sb, e, name, "tap", e.GetType().Name);
            foreach (var child in ((IElementController)e).LogicalChildren.OfType<View>())
                Walk(sb, child, names, page);
        }

        static void Rows(StringBuilder sb, ListView list, string name)
        {
            var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (templated.Count == 0)
                sb.AppendLine("   (list" + (name != null ? " " + name : "") + " empty)");
            if (!list.IsGroupingEnabled)
            {
                for (int row = 0; row < templated.Count; row++)
                    Add(sb, list, name, "row", CellText(templated[row]), 0, row);
                return;
            }
            for (int group = 0; group < templated.Count; group++)
            {
                var rows = templated.GetGroup(group);
                sb.AppendLine("   -- " + CellText(rows.HeaderContent));
                for (int row = 0; row < rows.Count; row++)
                    Add(sb, list, name, "row", CellText(rows[row]), group, row);
            }
        }

        static string CellText(Cell cell)
        {
            switch (cell)
            {
                case TextCell text:
                    return OneLine(text.Text) + (string.IsNullOrEmpty(text.Detail) ? "" : " | " + OneLine(text.Detail));
                case ViewCell view:
                    return string.Join(" | ", Labels(view.View).Where(s => !string.IsNullOrEmpty(s)).Select(OneLine));
                default:
                    return cell?.GetType().Name;
            }
        }

        static IEnumerable<string> Labels(Element e) =>
            e is VisualElement v && !v.IsVisible ? Enumerable.Empty<string>()
            : e is Label label ? new[] { label.Text ?? label.FormattedText?.ToString() }
            : ((IElementController)e).LogicalChildren.SelectMany(Labels);

        static string[] SheetOptions(ActionSheetArguments sheet) =>
            (sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null).ToArray();

        #endregion

        #region Commands

        // Runs on the main thread; returns a line to print, or null.
        static string Command(string line)
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length > 0 ? parts[0] : "";
            var rest = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
            bool dialogOpen;
            lock (dialogs) dialogOpen = dialogs.Count > 0;
            if (verb == "answer")
                return Answer(rest);
            if (verb == "quit")
            {
                Application.Current?.SendSleep();
                return "(quit)";
            }
            if (dialogOpen)
                return verb == "back" ? Answer(null) : "(a dialog is open: answer it)";
            if (verb == "back")
                return Back();
            if (verb == "tab")
            {
                var tabs = Chain().OfType<TabbedPage>().FirstOrDefault();
                if (tabs == null || parts.Length < 2 || !int.TryParse(parts[1], out int tab) || tab < 1 || tab > tabs.Children.Count)
                    return "(no such tab)";
                tabs.CurrentPage = tabs.Children[tab - 1];
                return null;
            }
            if (parts.Length < 2)
                return "(unknown command: " + line + ")";
            var item = int.TryParse(parts[1], out int number)
                ? (number >= 1 && number <= items.Count ? items[number - 1] : null)
                : items.FirstOrDefault(i => i.Name == parts[1]);
            if (item == null)
                return "(no item " + parts[1] + ")";
            if (item.Element is VisualElement ve && !ve.IsEnabled)
                return "(" + parts[1] + " is disabled)";
            var arg = parts.Length > 2 ? parts[2] : "";
            switch (verb)
            {
                case "tap": return Tap(item);
                case "type": return TypeText(item.Element, arg);
                case "pick": return Pick(item.Element, arg);
                case "toggle":
                    if (item.Element is CheckBox check)
                        check.IsChecked = !check.IsChecked;
                    else if (item.Element is Switch toggle)
                        toggle.IsToggled = !toggle.IsToggled;
                    else
                        return "(not a switch)";
                    return null;
                case "slide":
                    if (!(item.Element is Slider slider) || !double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                        return "(not a slider, or no value)";
                    (slider as CustomSlider)?.TouchDownEvent?.Invoke(slider, EventArgs.Empty);
                    // The value is set in one step, so ValueChanged fires at most once with the
                    // final value, whereas a finger drag on a phone raises it for many values
                    // along the way.
                    slider.Value = value;
                    (slider as CustomSlider)?.TouchUpEvent?.Invoke(slider, EventArgs.Empty);
                    return null;
            }
            return "(unknown command: " + line + ")";
        }

        static string Tap(Item item)
        {
            switch (item.Element)
            {
                case ToolbarItem toolbar:
                    ((IMenuItemController)toolbar).Activate();
                    return null;
                case ListView list:
                    var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    var cell = list.IsGroupingEnabled ? templated.GetGroup(item.Group)[item.Row] : templated[item.Row];
                    list.NotifyRowTapped(item.Group, item.Row, cell);
                    return null;
                case CustomButtonTouch touch:
                    // Its renderer reports touch down and up and consumes the touch, so no click follows.
                    touch.OnTouchDown();
                    touch.OnTouchUp();
                    return null;
                case Button button:
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    return null;
                case CustomSlider slider:
                    slider.TouchDownEvent?.Invoke(slider, EventArgs.Empty);
                    slider.TouchUpEvent?.Invoke(slider, EventArgs.Empty);
                    return null;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case View view when Tappable(view):
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(view);
                    return null;
            }
            return "(nothing to tap)";
        }

        static string TypeText(Element element, string text)
        {
            // Typing into a search bar here always submits the search; on Android, the search runs
            // only when the keyboard's search key is pressed.
            if (element is SearchBar search)
            {
                ((IElementController)search).SetValueFromRenderer(SearchBar.TextProperty, text);
                ((ISearchBarController)search).OnSearchButtonPressed();
                return null;
            }
            if (!(element is InputView entry))
                return "(not an entry or a search bar)";
            var controller = (IElementController)entry;
            // Focus, new text, Completed and unfocus all happen in one step; on Android, an entry
            // raises Completed only when the keyboard's action key is pressed, so text that is
            // typed and then left never completes there.
            controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            controller.SetValueFromRenderer(InputView.TextProperty, text);
            (entry as Entry)?.SendCompleted();
            controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            return null;
        }

        static string Pick(Element element, string arg)
        {
            if (!int.TryParse(arg, out int index))
                return "(pick N I: I is the number shown before the choice)";
            // An index of -1 clears the picker, which is something Android's picker dialog offers
            // no choice for.
            if (element is Picker picker && index >= -1 && index < picker.Items.Count)
                picker.SelectedIndex = index;
            else if (element is SegmentedControl segments && index >= 0 && index < segments.Children.Count)
            {
                segments.SelectedIndex = index;
                segments.SelectedValue = segments.Children[index].Text;
            }
            else
                return "(no choice " + arg + ")";
            return null;
        }

        // As Android's back key: the top modal, else the main page, handles it; a modal that doesn't is popped.
        static string Back()
        {
            var main = Application.Current?.MainPage;
            if (main == null)
                return null;
            // As Android's platform: the top modal page (else the main page) gets the key; a page's own default pops it.
            var modals = main.Navigation.ModalStack;
            var top = modals.Count > 0 ? modals[modals.Count - 1] : main;
            return top.SendBackButtonPressed() ? null : "[back] not handled: the app would go to the background";
        }

        // null: dismissed with the back key.
        static string Answer(string text)
        {
            object dialog;
            lock (dialogs) dialog = dialogs.FirstOrDefault();
            if (dialog is AlertArguments alert)
            {
                if (text != null && !Same(text, alert.Accept) && !Same(text, alert.Cancel))
                    return "(answer one of: " + string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)) + ")";
                lock (dialogs) dialogs.Remove(dialog);
                alert.SetResult(text != null && Same(text, alert.Accept));
                return null;
            }
            if (dialog is ActionSheetArguments sheet)
            {
                var choice = text == null ? null : SheetOptions(sheet).FirstOrDefault(b => Same(text, b));
                if (text != null && choice == null)
                    return "(answer one of: " + string.Join(" | ", SheetOptions(sheet)) + ")";
                lock (dialogs) dialogs.Remove(dialog);
                sheet.SetResult(choice);
                return null;
            }
            return "(no dialog open)";
        }

        static bool Same(string a, string b) => b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        #endregion
    }
}
