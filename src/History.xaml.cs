/*
 * Lists the stored burst sets, opens the review page for a tapped set, and offers bulk delete,
 * bulk save and settings. Both bulk actions work on Settings.Current and return to the previous
 * page when done; saving is offered only in the full version.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace CameraBurst
{
    public partial class History : PhoneApplicationPage
    {
        public History()
        {
            InitializeComponent();
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Rebound on every visit; the empty-history notice reflects the count at this moment
            // and is not updated afterwards.
            list.ItemsSource = Settings.Current.BurstSets;

            if (Settings.Current.BurstSets.Count > 0)
            {
                noHistory.Visibility = Visibility.Collapsed;
            }
            else
            {
                noHistory.Visibility = Visibility.Visible;
            }

            base.OnNavigatedTo(e);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (BurstSet set in e.AddedItems)
            {
                NavigationService.Navigate(new Uri("/Review.xaml?set=" + set.FolderName, UriKind.Relative));
            }

            // Clearing the selection lets the same set be tapped again; the SelectionChanged this
            // raises has no added items, so it navigates nowhere.
            list.SelectedItem = null;
        }

        private void DeleteAll_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Delete all history?", "Delete", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                Settings.Current.DeleteAllHistory();
                NavigationService.GoBack();
            }
        }

        private void SaveAll_Click(object sender, EventArgs e)
        {
            // Trial users get an offer to open the app's marketplace page instead of saving.
            if (MainPage.IsTrial)
            {
                if (MessageBox.Show("Buy Camera Burst to save taken bursts to your pictures library.", "Buy", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    var task = new Microsoft.Phone.Tasks.MarketplaceDetailTask();
                    task.Show();
                }
            }
            else if (MessageBox.Show("Save all bursts to camera roll and remove from history?", "Save", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                Settings.Current.SaveAll();
                NavigationService.GoBack();
            }
        }

        private void Settings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }
    }
}
