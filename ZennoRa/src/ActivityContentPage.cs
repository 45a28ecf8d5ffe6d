/*
 * Shows the two activity logs read through UserActions as a list of code and date rows. UpdateList
 * parses the first log, then the second log after a one-time separator, into logList, and assigns
 * the list as the source of the ListView, which draws each row with ActivityCell. The toolbar
 * delete action removes both logs and empties logList. Because the ListView is bound to that
 * observable collection, the rows disappear from the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class ActivityContentPage : ContentPage
    {
        ListView listView;
        ObservableCollection<ActivityDescription> logList = new ObservableCollection<ActivityDescription>();

        public ActivityContentPage()
        {
            if (Xamarin.Forms.Device.OS == TargetPlatform.iOS)
                NavigationPage.SetBackButtonTitle(this, ""); // Hide header when going back
            if (Device.OS == TargetPlatform.Android)
                Title = "       "; // indent list box in order to avoid sliding space character

            ActivityContentPage thisPageContent = this;
            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() => { return new ActivityCell(); }),
                SeparatorVisibility = SeparatorVisibility.None,
                RowHeight = 30,
            };
            // Clearing the selection after each tap keeps rows from staying highlighted, since the
            // rows have no tap behaviour of their own.
            listView.ItemTapped += (sender, args) =>
            {
                if (args.Item != null)
                {
                    listView.SelectedItem = null;
                }
            };

            // Add delete activity log
            ToolbarItem itemDelete = new ToolbarItem
            {
                Icon = (FileImageSource)Device.OnPlatform<String>("discard.png", "ic_action_discard.png", "Assets/delete.png"),
                Text = "Delete Log"
            };
            // Both stored logs are deleted before the collection is cleared.
            itemDelete.Clicked += async (sender, args) =>
            {
                await UserActions.DeleteActivityLog();
                await UserActions.DeleteGoogleActivityLog();

                logList.Clear();
            };
            ToolbarItems.Add(itemDelete);

            // UpdateList is not awaited: the constructor finishes and sets Content first, and the
            // rows appear once both reads complete.
            UpdateList();

            Content = new BackgroundBoxLayout(listView, "Activity Log", false, true);
        }

        private async void UpdateList()
        {
            string activityLogText = await UserActions.ReadActivityLog();

            char[] stringSeparator = new char[] { ';' };
            // Each pass cuts off the text up to the next "\n". Text after the last newline is
            // never read; for example, "a;b;c;d\nx" yields one row, and "x" is dropped.
            while (true)
            {
                int lineFeedIndex = activityLogText.IndexOf("\n");
                if (lineFeedIndex == -1)
                    break;
                string logline = activityLogText.Substring(0, lineFeedIndex);
                activityLogText = activityLogText.Remove(0, lineFeedIndex + 1);

                var descSplit = logline.Split(stringSeparator);
                if (descSplit != null)
                {
                    // Only lines with exactly four ';'-separated fields become rows: field 1 is
                    // the code, and field 2 is a date parsed in the invariant culture and shown in
                    // the current culture. A line such as "a;b;c;d;e" is skipped. A date field
                    // that cannot be parsed throws a FormatException.
                    if (descSplit.Count() == 4)
                    {
                        DateTime dtNewactivityDate = Convert.ToDateTime(descSplit[2], System.Globalization.CultureInfo.InvariantCulture);
                        logList.Add(new ActivityDescription(descSplit[1], dtNewactivityDate.ToString()));
                    }
                }
            }
            activityLogText = await UserActions.ReadGoogleActivityLog();
            // The blank row and the rule row are added once, before the first newline-terminated
            // line of the second log, even if none of its lines then has four fields. An empty
            // second log adds no separator.
            bool separatorNeeded = true;
            while (true)
            {
                int lineFeedIndex = activityLogText.IndexOf("\n");
                if (lineFeedIndex == -1)
                    break;

                if (separatorNeeded)
                {
                    separatorNeeded = false;
                    logList.Add(new ActivityDescription("", ""));
                    logList.Add(new ActivityDescription("=============", ""));
                }

                string logline = activityLogText.Substring(0, lineFeedIndex);
                activityLogText = activityLogText.Remove(0, lineFeedIndex + 1);

                var descSplit = logline.Split(stringSeparator);
                if (descSplit != null)
                {
                    if (descSplit.Count() == 4)
                    {
                        DateTime dtNewactivityDate = Convert.ToDateTime(descSplit[2], System.Globalization.CultureInfo.InvariantCulture);
                        logList.Add(new ActivityDescription(descSplit[1], dtNewactivityDate.ToString()));
                    }
                }
            }

            // The source is assigned only after both logs have been read.
            listView.ItemsSource = logList;
        }
    }

    /// <summary>
    /// Row layout for one log entry: the activity code sits in a star column and the date in a
    /// fixed-width column.
    /// </summary>
    public class ActivityCell : ViewCell
    {
        public ActivityCell()
        {
            Label labelCode = new Label
            {
                FontSize = Device.OnPlatform(Device.GetNamedSize(NamedSize.Small, typeof(Label)), 18 - (18 * App.RelatedDensity), Device.GetNamedSize(NamedSize.Medium, typeof(Label))),
            };
            labelCode.SetBinding(Label.TextProperty, "ActivityCode");


            Label labelActivityDate = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = Device.OnPlatform(Device.GetNamedSize(NamedSize.Small, typeof(Label)), Device.GetNamedSize(NamedSize.Small, typeof(Label)), Device.GetNamedSize(NamedSize.Small, typeof(Label))),
            };
            labelActivityDate.SetBinding(Label.TextProperty, "ActivityDate");


            Grid grid = new Grid();

            int codeWidth = Device.OnPlatform(170, 200, 200);
            double rightGridWidth = App.PageWidth - codeWidth;
            // As the only star column, this column takes whatever width remains, so codeWidth acts
            // as a weight and not as a width in units.
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(codeWidth, GridUnitType.Star) });
            // For example, with codeWidth 200 on Android and App.PageWidth 360, the date column is
            // a fixed 160.
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(rightGridWidth, GridUnitType.Absolute) });

            grid.Children.Add(labelCode, 0, 0);
            grid.Children.Add(labelActivityDate, 1, 0);

            var cellWrapper = new StackLayout
            {
                Padding = new Thickness(10, Device.OnPlatform(2, 2, 2), Device.OnPlatform(10, 12, 18), 2),
                Children =
                {
                    grid
                }
            };

            View = cellWrapper;
        }
    }
}
