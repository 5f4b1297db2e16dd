/*
 * Drives the scanning app end to end on a test device. Each test builds a TestDevice around the
 * app's assembly and feeds it script commands through Run. It then checks the screen dump, the
 * messages and tasks the device logs, and the files left in the device store. Jpeg makes the page
 * images the tests seed into the store. The trial flag lives in the static TrialHelper._isTrial,
 * which tests read, or switch part way through a run to reach paid behaviour.
 */
using System.IO;
using System.Linq;
using System.Windows.Controls;
using ScanToPDF;
using ScanToPDF.Classes;
using ScanToPDF.Converters;
using StbImageWriteSharp;
using WindowsPhone.Device;
using Xunit;

namespace Tests
{
    public class ScanToPdfAppTests
    {
        /// <summary>
        /// The assembly every test hands to TestDevice; the page tests reuse it.
        /// </summary>
        internal static readonly System.Reflection.Assembly App = typeof(ScanToPDF.App).Assembly;

        /// <summary>A plain JPEG of the given size.</summary>
        internal static byte[] Jpeg(int width, int height)
        {
            // Three bytes per pixel for RGB. Filling with i*7 truncated to a byte gives a varied
            // pattern rather than a flat colour: byte 40 holds 280 mod 256 = 24.
            var pixels = new byte[width * height * 3];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i * 7);
            var ms = new MemoryStream();
            // Encodes at quality 80 into the memory stream, whose bytes are returned as the file
            // content.
            new ImageWriter().WriteJpg(pixels, width, height, ColorComponents.RedGreenBlue, ms, 80);
            return ms.ToArray();
        }

        [Fact]
        public void StartUpgradesOldItemsIntoOldProjectAndAsksForReviewOnTheSeventhStart()
        {
            // The device is built with false and started by hand below, so the old "items" folder
            // is in the store before the app's first start sees it.
            using (var d = new TestDevice(App, false))
            {
                var items = Path.Combine(d.Store, "items");
                Directory.CreateDirectory(items);
                File.WriteAllBytes(Path.Combine(items, "1.jpg"), Jpeg(30, 40));
                File.WriteAllBytes(Path.Combine(items, "2.jpg"), Jpeg(40, 30));
                // First start: both items move into project folder "1", shown as Old Project, and
                // a "saved" folder is made.
                d.Device.Start();
                Assert.False(Directory.Exists(items));
                Assert.True(Directory.Exists(Path.Combine(d.Store, "saved")));
                Assert.Equal(new[] { "1.jpg", "2.jpg" }, Directory.GetFiles(Path.Combine(d.Store, "projects", "1"), "*.jpg").Select(Path.GetFileName).OrderBy(n => n));
                Assert.Contains("\"Old Project\"", d.Run("screen"));
                Assert.True(TrialHelper._isTrial);
                var output = d.Run("select lbAllProjects 0", "tap open project", "screen");
                Assert.Contains("#txtProjectName \"Old Project\"", output);
                Assert.Contains("#txtCount \"2\"", output);
                // The loop covers starts two to six, and none of them shows a message; the start
                // after the loop is the seventh, which asks for a review.
                for (int i = 2; i < 7; i++) { d.Device.Start(); Assert.DoesNotContain("[message]", d.Run()); }
                d.Device.Start();
                Assert.Contains("[message] " + AppResources.st_makereview_review, d.Run());
            }
        }

        [Fact]
        public void ProjectsAreCreatedRefusedInTrialListedAfterRestartAndDeleted()
        {
            using (var d = new TestDevice(App))
            {
                Assert.Contains("#menuGrid", d.Run("screen"));
                // Tapping create with the name box still empty leaves the new-project grid on
                // screen.
                Assert.Contains("#newProjectGrid", d.Run("tap new project", "tap create", "screen"));
                var output = d.Run("type edProjectName Receipts", "tap create", "screen");
                Assert.Contains("#txtProjectName \"Receipts\"", output);
                Assert.Contains("#txtCount \"0\"", output);
                Assert.DoesNotContain("#menuGrid", output);
                // The trial allows one project; its dialog offers the store.
                Assert.Contains("[message] Trial: ", d.Run("appbar menu", "tap new project"));
                // Answering yes to the trial dialog opens the store's detail task.
                Assert.Contains("[task] MarketplaceDetailTask", d.Run("answer " + AppResources.st_makereview_yes));
                // A fresh start still lists the project made before it, so projects are read back
                // from the store.
                d.Device.Start();
                Assert.Contains("TextBlock \"Receipts\"", d.Run("screen"));
                // A page name without a number fails the load with a message, and the menu stays.
                var page = Path.Combine(d.Store, "projects", "1", "x.jpg");
                File.WriteAllBytes(page, Jpeg(30, 40));
                Assert.Contains("[message] : " + AppResources.st_unablecreatepr, d.Run("select lbAllProjects 0", "tap open project"));
                Assert.DoesNotContain("[error]", d.Run("answer ok", "screen"));
                // With the bad page gone the project opens again, and is then deleted from its
                // held menu.
                File.Delete(page);
                Assert.Contains("[message]", d.Run("tap open project", "appbar menu", "hold lbAllProjects 0 delete"));
                d.Run("answer ok");
                Assert.DoesNotContain("TextBlock \"Receipts\"", d.Run("screen"));
                // Deleting removes the project's folder, leaving "projects" with no subfolders.
                Assert.Empty(Directory.GetDirectories(Path.Combine(d.Store, "projects")));
                // The open project is gone, so Back closes the app.
                Assert.Contains("[app] closed", d.Run("back"));
            }
        }

        [Fact]
        public void PaidVersionRefusesAUsedProjectName()
        {
            using (var d = new TestDevice(App))
            {
                d.Run("tap new project", "type edProjectName Receipts", "tap create", "appbar menu");
                // Switched to paid after the first project, so the second create is not stopped by
                // the trial and reaches the name check instead.
                TrialHelper._isTrial = false;
                var output = d.Run("tap new project", "type edProjectName Receipts", "tap create");
                Assert.Contains("[message]", output);
                // After the refusal the dialog stays open, so a new name can be typed and created
                // at once.
                d.Run("answer ok", "type edProjectName Letters", "tap create");
                Assert.Equal(2, Directory.GetDirectories(Path.Combine(d.Store, "projects")).Length);
                // Back on the open project closes the app; quit right after finds it closing and ends quietly.
                Assert.Contains("[app] closed", d.Run("back", "quit"));
            }
        }

        [Fact]
        public void AboutPageShowsTheVersionAndItsLinksOpenTasks()
        {
            using (var d = new TestDevice(App))
            {
                d.Run("tap new project", "type edProjectName Receipts", "tap create");
                // One Run visits the about page and taps each of its four links; each link logs
                // the task it starts.
                var output = d.Run("appbar about", "screen", "tap More apps", "tap Follow us", "tap Contact support", "tap Rate this app");
                Assert.Contains("[page] /AboutBox.xaml", output);
                Assert.Contains("#txtVersion \"Version 1.0.0.0\"", output);
                foreach (var task in new[] { "MarketplaceSearchTask", "WebBrowserTask", "EmailComposeTask", "MarketplaceDetailTask" })
                    Assert.Contains("[task] " + task, output);
                Assert.Contains("#PageTitle \"" + AppResources.st_menubestp, d.Run("back", "appbar best practices", "screen"));
                Assert.Contains("[page] /MainPage.xaml", d.Run("back"));
            }
        }

        [Fact]
        public void ConverterAndLocalizedStringsServeBindings()
        {
            // Opens the file browser over a 15000-byte file through the file-browser tests'
            // helper.
            using (var d = FileBrowserTests.Browser(null, out _, 15000))
            {
                // Finds the TextBlock showing the size text and checks that its Text binding runs
                // through FileSizeToStringConverter.
                Assert.IsType<FileSizeToStringConverter>(Screen.Roots().SelectMany(Screen.Descendants).OfType<TextBlock>().First(t => t.Text == "0.01 MB")
                    .GetBindingExpression(TextBlock.TextProperty).ParentBinding.Converter);
                // The best-practices page shows the AppResources text, so localized strings reach
                // the page's bindings.
                Assert.Contains("#txtBest \"" + AppResources.st_help_b, d.Run("back", "appbar best practices", "screen"));
            }
        }
    }
}
