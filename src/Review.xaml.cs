/*
 * Shows one burst as a list for review and lets the user drop marked pictures, delete the whole
 * burst, save it to the pictures library, or step to the previous or next burst. Selecting a list
 * item marks its image by setting Delete to Visible, and Done deletes exactly the marked images
 * from storage and from the burst. Each change is written back through Settings.SaveToStorage.
 * Prev and Next open a fresh Review page for the neighbouring burst, and each new page drops the
 * previous Review entry from the back stack, so Back returns past all of them.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;
using System.Net.NetworkInformation;
using System.Windows.Threading;

namespace CameraBurst
{
    public partial class Review : PhoneApplicationPage
    {
        /// <summary>
        /// Chosen in OnNavigatedTo and used by every handler; it must be set before any button is
        /// used.
        /// </summary>
        BurstSet current;
        // Constructor
        public Review()
        {
            InitializeComponent();
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {

            // Without a "set" query the page shows the most recent burst; otherwise it looks up
            // the burst whose FolderName matches the query value.
            if (!NavigationContext.QueryString.ContainsKey("set"))
                current = Settings.Current.LastBurstSet;

            else
            {
                string id = NavigationContext.QueryString["set"];
                foreach (BurstSet set in Settings.Current.BurstSets)
                    if (set.FolderName == id)
                        current = set;
            }

            list.ItemsSource = current.Images;

            // When the page came from another Review page, that entry is removed, so stepping
            // through bursts leaves only one Review page in the history.
            if (this.NavigationService.BackStack.First().Source.ToString().Contains("Review.xaml"))
                this.NavigationService.RemoveBackEntry();

            base.OnNavigatedTo(e);
        }


        private void Done_Click(object sender, EventArgs e)
        {

            Done();

            // Done has gone back already if it removed the whole burst.
            if (current.Images.Count > 0)
                this.NavigationService.GoBack();

        }

        private void Save_Click(object sender, EventArgs e)
        {
            // In the trial, saving to the library is offered as a purchase instead. The page still
            // navigates back afterwards, unless Done has gone back already with the whole burst.
            if (MainPage.IsTrial)
            {
                if (MessageBox.Show("Buy Camera Burst to save taken bursts to your pictures library.", "Buy", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    MarketplaceDetailTask detailsTask = new MarketplaceDetailTask();
                    detailsTask.Show();
                }
            }
            else
            {
                // Done first removes the marked pictures, so only the unmarked ones are copied to
                // the library before the whole burst is deleted and the list is stored.
                Done();
                current.Save();
                current.Delete();
                Settings.Current.SaveToStorage();
            }

            if (current.Images.Count > 0)
                this.NavigationService.GoBack();
        }
        public void Done()
        {
            IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
            bool changed = false;
            // After RemoveAt the next image shifts into slot i, so i is stepped back to check that
            // slot again. With A, B and C where A and B are marked, A and then B are removed at
            // index 0, and C is then kept.
            for (int i = 0; i < current.Images.Count; i++)
            {
                if (current.Images[i].Delete == Visibility.Visible)
                {
                    changed = true;
                    try
                    {
                        isolatedStorage.DeleteFile(current.Images[i].FileName);
                    }
                    catch { }
                    current.Images.RemoveAt(i);
                    i--;
                }

            }

            // Removing every picture deletes the burst itself and leaves the page.
            if (current.Images.Count == 0)
            {
                current.Delete();
                this.NavigationService.GoBack();
            }


            // Settings is written only if something was removed.
            if (changed)
                Settings.Current.SaveToStorage();

        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection is the marking that Done reads: selected images get Delete set to Visible,
            // deselected ones get Collapsed.
            foreach (BurstImage image in e.AddedItems)
                image.Delete = Visibility.Visible;
            foreach (BurstImage image in e.RemovedItems)
                image.Delete = Visibility.Collapsed;
        }

        private void Delete_Click(object sender, EventArgs e)
        {

            // With pictures selected, only those are deleted; with none selected, after
            // confirmation the whole burst is deleted.
            if (list.SelectedItems.Count > 0)
            {
                Done();
            }
            else
            {
                if (MessageBox.Show("Delete all pictures in this burst?", "Delete", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    current.Delete();
                    Settings.Current.SaveToStorage();
                    this.NavigationService.GoBack();
                }
            }

        }

        private void Next_Click(object sender, EventArgs e)
        {
            // Next and Prev use the burst's position in the shared list. Moving past either end
            // goes back instead.
            int index = Settings.Current.BurstSets.IndexOf(current);
            index++;
            if (index < Settings.Current.BurstSets.Count)
                this.NavigationService.Navigate(new Uri("/Review.xaml?set=" + Settings.Current.BurstSets[index].FolderName, UriKind.Relative));
            else
                this.NavigationService.GoBack();
        }

        private void Prev_Click(object sender, EventArgs e)
        {
            int index = Settings.Current.BurstSets.IndexOf(current);
            index--;
            if (index >= 0)
                this.NavigationService.Navigate(new Uri("/Review.xaml?set=" + Settings.Current.BurstSets[index].FolderName, UriKind.Relative));
            else
                this.NavigationService.GoBack();
        }
    }
}
