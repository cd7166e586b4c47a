// Stand-in for the phone's screen and touch: prints the current page as text and carries out
// the user's commands (tap, type, pick, toggle, back, …) on its elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace QuabeRia.Phone
{
    public static class Screen
    {
        private class Control
        {
            public int Number;
            public string Text = "";
            public Element Element;
            public ToolbarItem ToolbarItem;
            public Cell Cell;
            public ListView List;
            public int Group = -1;
            public int Index;
        }

        private class Dialog
        {
            public string Text;
            public List<string> Buttons;
            public Action<string> Answer;
        }

        private static readonly object OutputLock = new object();
        private static readonly List<Control> Controls = new List<Control>();
        private static readonly List<Dialog> Dialogs = new List<Dialog>();
        private static readonly HashSet<Page> LaidOut = new HashSet<Page>();
        private static StringBuilder _text;
        private static string _lastPrinted;
        private static Page _shownPage;
        private static string _questionText;
        private static TaskCompletionSource<string> _question;

        /// <summary>Prints a line the phone shows outside the page, such as an opened link.</summary>
        public static void Print(string line)
        {
            lock (OutputLock)
            {
                Console.WriteLine(">> " + line);
                Console.Out.Flush();
            }
        }

        /// <summary>Asks the user; the next input line is the answer.</summary>
        public static Task<string> Ask(string prompt)
        {
            var question = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainLoop.Post(() =>
            {
                _questionText = prompt;
                _question = question;
                Refresh(true);
            });
            return question.Task;
        }

        /// <summary>Answers a pending question with the input line; false when none is pending.</summary>
        public static bool TryAnswerQuestion(string line)
        {
            TaskCompletionSource<string> question = _question;
            if (question == null)
                return false;
            _question = null;
            _questionText = null;
            question.SetResult(line);
            return true;
        }

        public static void ShowDialog(string text, List<string> buttons, Action<string> answer)
        {
            Dialogs.Add(new Dialog { Text = text, Buttons = buttons, Answer = answer });
            Refresh(true);
        }

        public static void Refresh(bool force = false)
        {
            string text = Render();
            if (force || text != _lastPrinted)
            {
                _lastPrinted = text;
                lock (OutputLock)
                {
                    Console.Write(text);
                    Console.Out.Flush();
                }
            }
        }

        public static Page CurrentPage()
        {
            Page page = Application.Current?.MainPage;
            if (page == null)
                return null;
            IReadOnlyList<Page> modal = page.Navigation.ModalStack;
            if (modal.Count > 0)
                page = modal[modal.Count - 1];
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
                page = container.CurrentPage;
            return page;
        }

        #region Rendering

        private static string Render()
        {
            Controls.Clear();
            _text = new StringBuilder("=== SCREEN ===\n");
            Page page = CurrentPage();
            if (page != null)
            {
                Show(page);
                _text.AppendLine("Page: " + page.Title + " (" + page.GetType().Name + ")");
                foreach (ToolbarItem item in page.ToolbarItems)
                {
                    Control control = Add(item, "(toolbar) " + item.Text);
                    control.ToolbarItem = item;
                    Line(0, control, control.Text);
                }
                if (QuabeRia.Apps.Common.App.CustomNavigationRenderer is NavigationRenderer renderer && renderer.SearchPage == page)
                {
                    WalkInner(renderer.SearchBar, 0, null);
                    WalkInner(renderer.SearchCancel, 0, null);
                }
                if (page is ContentPage content && content.Content != null)
                    Walk(content.Content, 0, null);
            }
            foreach (Dialog dialog in Dialogs)
                _text.AppendLine("Dialog: " + dialog.Text + " | answer with: " + string.Join(" / ", dialog.Buttons));
            if (_questionText != null)
                _text.AppendLine("Question: " + _questionText + " (type the answer)");
            _text.AppendLine("=== END ===");
            return _text.ToString();
        }

        /// <summary>Makes the page the visible one, as the platform does when it shows a page.</summary>
        private static void Show(Page page)
        {
            foreach (Page known in AllPages())
            {
                if (!known.IsPlatformEnabled)
                    known.IsPlatformEnabled = true;
            }
            if (page == _shownPage)
                return;
            (_shownPage as IPageController)?.SendDisappearing();
            _shownPage = page;
            // Each page is laid out only once, at 360 by 640 like PhoneDeviceInfo's scaled size. A
            // device lays a page out again when its size or content changes, so here positions and
            // sizes stay those of the first pass.
            if (LaidOut.Add(page))
            {
                try
                {
                    page.Layout(new Rectangle(0, 0, 360, 640));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[layout] " + ex.Message);
                }
            }
            CalendarRenderer.Apply(page);
            ((IPageController)page).SendAppearing();
        }

        private static IEnumerable<Page> AllPages()
        {
            Page main = Application.Current?.MainPage;
            if (main == null)
                yield break;
            yield return main;
            foreach (Page page in main.Navigation.NavigationStack.Concat(main.Navigation.ModalStack))
                yield return page;
        }

        private static Control Add(Element element, string text)
        {
            var control = new Control { Number = Controls.Count + 1, Element = element, Text = text };
            Controls.Add(control);
            return control;
        }

        private static void Line(int depth, Control control, string text)
        {
            _text.Append(new string(' ', depth * 2));
            if (control != null)
                _text.Append("[" + control.Number + "] ");
            _text.AppendLine(text);
        }

        /// <summary>
        /// Prints the element and its children. A tappable element is numbered, and its number
        /// stands before the first line printed inside it.
        /// </summary>
        private static void Walk(Element element, int depth, Control pending)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is View view && IsTappable(view) && !IsControl(view))
            {
                string kind = view.Behaviors.Any(HasLongPress) ? "(long-press) " : "(tap) ";
                Control control = Add(view, kind);
                int before = _text.Length;
                WalkInner(element, depth, control);
                if (_text.Length == before)
                    Line(depth, control, kind.Trim());
                return;
            }
            WalkInner(element, depth, pending);
        }

        private static void WalkInner(Element element, int depth, Control pending)
        {
            string text = null;
            Control control = null;
            switch (element)
            {
                case Label label:
                    text = label.FormattedText != null
                        ? string.Concat(label.FormattedText.Spans.Select(s => s.Text))
                        : label.Text;
                    break;
                case Button button:
                    control = Add(button, "(button) " + button.Text);
                    break;
                case Entry entry:
                    control = Add(entry, "(entry" + Placeholder(entry.Placeholder) + ") " + entry.Text);
                    break;
                case Editor editor:
                    control = Add(editor, "(editor" + Placeholder(editor.Placeholder) + ") " + editor.Text);
                    break;
                case SearchBar search:
                    control = Add(search, "(search" + Placeholder(search.Placeholder) + ") " + search.Text);
                    break;
                case Switch toggle:
                    control = Add(toggle, "(switch) " + (toggle.IsToggled ? "on" : "off"));
                    break;
                case DatePicker date:
                    control = Add(date, "(date) " + date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    break;
                case TimePicker time:
                    control = Add(time, "(time) " + time.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture));
                    break;
                case Picker picker:
                    control = Add(picker, "(picker) " + (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")
                        + " | choices: " + string.Join(" / ", picker.Items));
                    break;
                case CheckBox check:
                    control = Add(check, "(check) " + (check.IsChecked ? "on" : "off"));
                    break;
                case ActivityIndicator indicator:
                    text = indicator.IsRunning ? "(busy)" : null;
                    break;
                // Only file images that exist on disk are printed; images from URIs, streams or
                // resources don't appear.
                case Image image when image.Source is FileImageSource file && System.IO.File.Exists(file.File):
                    text = "(image) " + System.IO.Path.GetFileName(file.File);
                    break;
                case WebView web when web.Source is UrlWebViewSource:
                    control = Add(web, "(web) " + (WebPages.Text(web) ?? WebText(web.Source)));
                    break;
                case WebView web:
                    text = "(web) " + WebText(web.Source);
                    break;
                case ListView list:
                    WalkList(list, depth, pending);
                    return;
            }
            if (control != null)
            {
                if (!((View)control.Element).IsEnabled)
                    control.Text += " (disabled)";
                if (((View)control.Element).Behaviors.Any(HasLongPress))
                    control.Text += " (long-press)";
                Line(depth, control, control.Text);
                return;
            }
            if (!string.IsNullOrWhiteSpace(text))
            {
                Line(depth, pending, text.Trim());
                pending = null;
            }
            if (IsRefreshable(element))
            {
                Control list = Add(element, "(list)");
                Line(depth, list, "(list)");
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
            {
                int before = _text.Length;
                Walk(child, depth + 1, pending);
                if (_text.Length != before)
                    pending = null;
            }
        }

        private static void WalkList(ListView list, int depth, Control pending)
        {
            Control listControl = Add(list, "(list)");
            Line(depth, listControl, "(list)" + (list.IsRefreshing ? " refreshing" : ""));
            if (list.Header is View header)
                Walk(header, depth + 1, null);
            var items = list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < items.Count; g++)
                {
                    ITemplatedItemsList<Cell> group = ((ITemplatedItemsList<Cell>)items).GetGroup(g);
                    if (group.HeaderContent != null)
                        WalkCell(group.HeaderContent, depth + 1, null);
                    for (int i = 0; i < group.Count; i++)
                        WalkRow(list, group[i], g, i, depth + 1);
                }
            }
            else
            {
                for (int i = 0; i < items.Count; i++)
                    WalkRow(list, items[i], -1, i, depth + 1);
            }
            if (list.Footer is View footer)
                Walk(footer, depth + 1, null);
        }

        private static void WalkRow(ListView list, Cell cell, int group, int index, int depth)
        {
            Control row = Add(cell, "(row)");
            row.Cell = cell;
            row.List = list;
            row.Group = group;
            row.Index = index;
            int before = _text.Length;
            WalkCell(cell, depth, row);
            if (_text.Length == before)
                Line(depth, row, "(row)");
        }

        private static void WalkCell(Cell cell, int depth, Control pending)
        {
            switch (cell)
            {
                case ViewCell viewCell when viewCell.View != null:
                    Walk(viewCell.View, depth, pending);
                    break;
                case SwitchCell switchCell:
                    Line(depth, pending, switchCell.Text + ": " + (switchCell.On ? "on" : "off"));
                    break;
                case TextCell textCell:
                    Line(depth, pending, textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " – " + textCell.Detail));
                    break;
            }
        }

        private static string Placeholder(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : " '" + placeholder + "'";

        internal static string WebText(WebViewSource source)
        {
            switch (source)
            {
                case HtmlWebViewSource html:
                    // No page is loaded or run: HTML is shown as its text, with scripts and styles
                    // dropped and images shown as [image src].
                    string text = Regex.Replace(html.Html ?? "", "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    text = Regex.Replace(text, "<img[^>]*src=\"([^\"]*)\"[^>]*>", " [image $1] ", RegexOptions.IgnoreCase);
                    text = Regex.Replace(text, "<[^>]+>", " ");
                    return Regex.Replace(System.Net.WebUtility.HtmlDecode(text), "\\s+", " ").Trim();
                case UrlWebViewSource url:
                    return url.Url;
                default:
                    return "";
            }
        }

        private static bool IsTappable(View view) =>
            view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() || view.Behaviors.Any(HasLongPress);

        private static bool IsControl(View view) =>
            view is Button || view is InputView || view is Switch || view is DatePicker || view is TimePicker || view is Picker || view is CheckBox;

        private static bool HasLongPress(Behavior behavior) => behavior.GetType().GetMethod("RaiseLongPress") != null;

        private static bool IsRefreshable(Element element) => element.GetType().GetMethod("RaiseRefreshRequested") != null;

        #endregion

        #region Commands

        public static void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0)
                return;
            string[] parts = line.Split(new[] { ' ' }, 2);
            string command = parts[0].ToLowerInvariant();
            string rest = parts.Length > 1 ? parts[1] : "";
            try
            {
                Run(command, rest);
            }
            catch (Exception ex)
            {
                Print("Error: " + ex.Message);
            }
            Refresh(true);
        }

        private static void Run(string command, string rest)
        {
            Render();
            switch (command)
            {
                case "show":
                    return;
                case "tap":
                case "menu":
                    Tap(Find(rest));
                    return;
                case "long-press":
                case "long":
                    Behavior behavior = ((View)Find(rest).Element).Behaviors.First(HasLongPress);
                    behavior.GetType().GetMethod("RaiseLongPress").Invoke(behavior, null);
                    return;
                case "type":
                    Type(rest);
                    return;
                case "pick":
                    Pick(rest);
                    return;
                case "toggle":
                    Control toggle = Find(rest);
                    if (toggle.Element is Switch sw)
                        sw.IsToggled = !sw.IsToggled;
                    else if (toggle.Element is CheckBox check)
                        check.IsChecked = !check.IsChecked;
                    else if (toggle.Cell is SwitchCell cell)
                        cell.On = !cell.On;
                    return;
                case "date":
                case "time":
                    SetDateOrTime(rest);
                    return;
                case "back":
                    Back();
                    return;
                case "refresh":
                case "pull":
                    PullToRefresh(rest);
                    return;
                case "swipe":
                    if (rest.StartsWith("up ") || rest.StartsWith("down "))
                        Pan(Find(rest.Substring(rest.IndexOf(' ') + 1)), rest.StartsWith("up ") ? -200 : 200);
                    else
                        Swipe(Find(rest));
                    return;
                case "answer":
                    Answer(rest);
                    return;
                case "sleep":
                    Application.Current.SendSleep();
                    return;
                case "resume":
                    Application.Current.SendResume();
                    return;
                case "push":
                    Program.ReceivePush(rest);
                    return;
                case "try":
                    // "try toggle N" flips a switch the licence check keeps disabled.
                    if (rest.StartsWith("toggle ") && FindShown(rest.Substring(7)).Element is Switch locked)
                        locked.IsToggled = !locked.IsToggled;
                    else
                        AddressBook.TryNativeSync();
                    return;
                case "contacts":
                    if (rest.StartsWith("delete "))
                        AddressBook.DeleteContactNamed(rest.Substring(7));
                    AddressBook.PrintContacts();
                    return;
                case "crash":
                    Program.Crash();
                    return;
                case "quit":
                case "exit":
                    MainLoop.Stop();
                    return;
                default:
                    Print("Commands: show, tap N|text, long-press N, type N text, pick N choice, toggle N, date N yyyy-MM-dd, time N HH:mm, back, refresh [N], swipe N, answer text|N, sleep, resume, push name [json], crash, contacts [delete name], try [toggle N], quit");
                    return;
            }
        }

        /// <summary>A control by its number, or the first whose text contains the words given.</summary>
        private static Control Find(string reference)
        {
            reference = reference.Trim();
            Control found = FindShown(reference);
            if (found.Element is VisualElement visual && !visual.IsEnabled)
                throw new InvalidOperationException("Control " + found.Number + " is disabled");
            return found;
        }

        private static Control FindShown(string reference)
        {
            if (int.TryParse(reference, out int number))
                return Controls.FirstOrDefault(c => c.Number == number) ?? throw new InvalidOperationException("No control " + number);
            string[] lines = _text.ToString().Split('\n');
            foreach (string line in lines)
            {
                Match match = Regex.Match(line, @"^\s*\[(\d+)\] (.*)$");
                if (match.Success && match.Groups[2].Value.IndexOf(reference, StringComparison.OrdinalIgnoreCase) >= 0)
                    return Controls[int.Parse(match.Groups[1].Value) - 1];
            }
            throw new InvalidOperationException("No control shows \"" + reference + "\"");
        }

        private static void Tap(Control control)
        {
            switch (control.Element)
            {
                case ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    return;
                case Button button:
                    // SendClicked runs the button's Command and Clicked, without the Pressed and
                    // Released events that a real touch also raises.
                    button.SendClicked();
                    return;
                case Switch sw:
                    sw.IsToggled = !sw.IsToggled;
                    return;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return;
                case WebView web:
                    PhoneBrowser.FollowWebView(web);
                    return;
            }
            if (control.Cell != null)
            {
                if (control.Group >= 0)
                    control.List.NotifyRowTapped(control.Group, control.Index, control.Cell);
                else
                    control.List.NotifyRowTapped(control.Index, control.Cell);
                return;
            }
            if (control.Element is View view)
            {
                foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    tap.SendTapped(view);
                return;
            }
            throw new InvalidOperationException("Control " + control.Number + " cannot be tapped");
        }

        private static (Control, string) Target(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, 2);
            return (Find(parts[0]), parts.Length > 1 ? parts[1] : "");
        }

        private static void Type(string rest)
        {
            (Control control, string value) = Target(rest);
            switch (control.Element)
            {
                case Entry entry:
                    // The whole text arrives at once, so TextChanged fires once instead of per
                    // keystroke, and Completed follows as if return were pressed.
                    entry.Text = value;
                    entry.SendCompleted();
                    break;
                case Editor editor:
                    editor.Text = value;
                    editor.SendCompleted();
                    break;
                case SearchBar search:
                    search.Text = value;
                    // The search is submitted right away, as if the keyboard's search key were
                    // pressed.
                    search.OnSearchButtonPressed();
                    break;
                default:
                    throw new InvalidOperationException("Control " + control.Number + " takes no text");
            }
        }

        private static void Pick(string rest)
        {
            (Control control, string value) = Target(rest);
            if (!(control.Element is Picker picker))
                throw new InvalidOperationException("Control " + control.Number + " is no picker");
            int index = picker.Items.IndexOf(value);
            if (index < 0 && int.TryParse(value, out int number))
                index = number;
            // The picker's choice list never opens and the index is set directly. A text that is
            // no choice but a number is used as the index, and one that is neither gives -1, no
            // selection.
            picker.SelectedIndex = index;
        }

        private static void SetDateOrTime(string rest)
        {
            (Control control, string value) = Target(rest);
            switch (control.Element)
            {
                case DatePicker date:
                    // The date is set straight on the picker, without showing the platform's date
                    // dialog.
                    date.Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;
                case TimePicker time:
                    time.Time = TimeSpan.ParseExact(value, @"h\:mm", CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new InvalidOperationException("Control " + control.Number + " is no date or time");
            }
        }

        private static void Back()
        {
            Page page = CurrentPage();
            if (page == null)
                return;
            if (Device.RuntimePlatform == Device.iOS && page is QuabeRia.Apps.Common.Pages.Interfaces.ICustomBackNavigationPage custom)
            {
                custom.BackButtonClicked();
                return;
            }
            if (page.SendBackButtonPressed())
                return;
            INavigation navigation = Application.Current.MainPage.Navigation;
            bool modal = navigation.ModalStack.Count > 0;
            if (!modal && page.Navigation.NavigationStack.Count < 2)
            {
                // On a device, leaving the app raises Application.OnSleep; here the app stays in
                // front and nothing is raised, which the sleep command does instead.
                Print("Back at the first page: the app goes to the background");
                return;
            }
            // As on a phone, the page disappears before its navigation page raises Popped.
            ((IPageController)page).SendDisappearing();
            if (modal)
                navigation.PopModalAsync();
            else
                page.Navigation.PopAsync();
        }

        private static void PullToRefresh(string rest)
        {
            Control control = string.IsNullOrWhiteSpace(rest)
                ? Controls.FirstOrDefault(c => c.Element is ListView || (c.Element != null && IsRefreshable(c.Element)))
                : Find(rest);
            if (control?.Cell != null)
                control = Controls.First(c => c.Element == control.List);
            switch (control?.Element)
            {
                case ListView list:
                    list.SendRefreshing();
                    break;
                case Element element when IsRefreshable(element):
                    element.GetType().GetMethod("RaiseRefreshRequested").Invoke(element, null);
                    break;
                default:
                    throw new InvalidOperationException("Nothing to pull to refresh");
            }
        }

        private static void Swipe(Control control)
        {
            for (Element element = control.Element; element != null; element = element.Parent)
            {
                if ((element as ViewCell)?.View is SwipeView cellSwipe)
                    element = cellSwipe;
                if (element is SwipeView swipeView)
                {
                    // A Forms SwipeView: swiping reveals its items; the first visible one is invoked.
                    swipeView.RightItems.Concat(swipeView.LeftItems).OfType<SwipeItem>().First(i => i.IsVisible).OnInvoked();
                    return;
                }
                MethodInfo swipe = element.GetType().GetMethod("RaiseItemSwipe");
                if (swipe != null)
                {
                    swipe.Invoke(element, new[] { control.Element.BindingContext });
                    return;
                }
            }
            throw new InvalidOperationException("Control " + control.Number + " cannot be swiped");
        }

        /// <summary>
        /// A finger drag on the nearest view with a pan gesture: Started, one Running update with
        /// the drag's totals, then Completed, whose totals are zero as on a device.
        /// </summary>
        private static void Pan(Control control, double totalY)
        {
            for (Element element = control.Element; element != null; element = element.Parent)
            {
                if (element is View view && view.GestureRecognizers.OfType<PanGestureRecognizer>().FirstOrDefault() is IPanGestureController pan)
                {
                    pan.SendPanStarted(view, 1);
                    pan.SendPan(view, 0, totalY, 1);
                    pan.SendPanCompleted(view, 1);
                    return;
                }
            }
            throw new InvalidOperationException("Control " + control.Number + " cannot be dragged");
        }

        private static void Answer(string rest)
        {
            if (Dialogs.Count == 0)
                throw new InvalidOperationException("No dialog is open");
            Dialog dialog = Dialogs[Dialogs.Count - 1];
            string choice = dialog.Buttons.FirstOrDefault(b => string.Equals(b, rest.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(rest, out int n) && n >= 1 && n <= dialog.Buttons.Count ? dialog.Buttons[n - 1] : null)
                ?? throw new InvalidOperationException("The dialog has no answer \"" + rest + "\"");
            Dialogs.Remove(dialog);
            dialog.Answer(choice);
        }

        #endregion
    }
}
