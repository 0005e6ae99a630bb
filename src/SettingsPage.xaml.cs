/*
 * Runs the options page, which binds to the shared Settings object and offers a list of entries
 * for more apps, buying and rating. Each entry is a StackPanel whose Tag names its action. In the
 * full version the Buy entry is removed at start-up.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace CameraBurst
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        public SettingsPage()
        {
            InitializeComponent();
            DataContext = Settings.Current;

            if (!MainPage.IsTrial)
            {
                for (int i = 0; i < optionsList.Items.Count; i++)
                {

                    StackPanel panel = ((StackPanel)optionsList.Items[i]);
                    // Entries are found by their Tag text and not by position.
                    if (panel.Tag.ToString() == "Buy")
                    {
                        optionsList.Items.Remove(panel);
                    }
                }
            }


        }

        /// <summary>
        /// Tapping an entry opens the matching browser or marketplace task. Entries with other tags
        /// do nothing.
        /// </summary>
        private void Options_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (StackPanel item in e.AddedItems)
            {
                string tag = item.Tag.ToString();
                switch (tag)
                {
                    case "MoreApps":
                        {

                            WebBrowserTask wb = new WebBrowserTask();
                            wb.Uri = new Uri("http://www.appmaker.example/games?ref=CameraBurst");
                            wb.Show();
                        }
                        break;
                    case "Buy":
                    {
                        MarketplaceDetailTask detailsTask = new MarketplaceDetailTask();
                        detailsTask.Show();
                    }
                    break;
                    case "Rate":
                    {
                        MarketplaceReviewTask reviewTask = new MarketplaceReviewTask();
                        reviewTask.Show();
                    }
                    break;
                }

            }

            // Clearing the selection lets the same entry be tapped again. The SelectionChanged
            // this raises has no added items, so it starts no action.
            optionsList.SelectedItem = null;
        }
    }
}
