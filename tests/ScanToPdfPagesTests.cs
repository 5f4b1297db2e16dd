/*
 * Exercises a project's pages. It covers adding them from the photo chooser or from a shared
 * picture, the thumbnails, removal, saving to pictures, cropping in the editor and writing the
 * project as a PDF. Helpers build each test's starting state: WithProject opens an empty project
 * "Doc", and Editing adds one page in paid mode and opens it in the editor. WithOldProject seeds
 * two old pages that upgrade into a project. Photo writes source images into the device's data
 * folder. Size reads the width and height of stored pages and thumbnails back from their headers,
 * so the assertions can check scaling.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using PdfSharp.Pdf.IO;
using ScanToPDF;
using ScanToPDF.Classes;
using StbImageSharp;
using Xunit;

namespace Tests
{
    /// <summary>Jobs S3-S9: pages added, imported, removed, edited, stored, and saved as PDF.</summary>
    public class ScanToPdfPagesTests
    {
        /// <summary>
        /// Writes a JPEG of the given size into the device data folder and returns its path for the
        /// photo and share commands.
        /// </summary>
        static string Photo(TestDevice d, string name, int width, int height)
        {
            var path = Path.Combine(d.Data, name);
            File.WriteAllBytes(path, ScanToPdfAppTests.Jpeg(width, height));
            return path;
        }

        /// <summary>
        /// The one project each test works on lives in folder 1 of the store's projects folder.
        /// </summary>
        static string Project(TestDevice d) { return Path.Combine(d.Store, "projects", "1"); }

        static int[] Size(string file)
        {
            using (var s = File.OpenRead(file))
            {
                // ImageInfo reads only the header; Value throws when the stream is not a
                // recognised image, which fails the test.
                var image = ImageInfo.FromStream(s).Value;
                return new[] { image.Width, image.Height };
            }
        }

        /// <summary>A started app with project "Doc" created and open.</summary>
        static TestDevice WithProject()
        {
            var d = new TestDevice(ScanToPdfAppTests.App);
            d.Run("tap new project", "type edProjectName Doc", "tap create");
            return d;
        }

        static string Add(TestDevice d, string photo)
        {
            // The add button opens the photo chooser, the photo command answers it with the file,
            // and screen dumps the page after the import.
            return d.Run("appbar add", "photo " + photo, "screen");
        }

        [Fact]
        public void AddedPageHasImageAndThumbnailAndTheTrialAllowsOnePage()
        {
            using (var d = WithProject())
            {
                var output = Add(d, Photo(d, "p.jpg", 600, 800));
                Assert.Contains("[task] PhotoChooserTask", output);
                Assert.Contains("#txtCount \"1\"", output);
                Assert.Equal(new[] { 600, 800 }, Size(Path.Combine(Project(d), "1.jpg")));
                // The long side is scaled to 297: 600x800 gives 222x297.
                Assert.Equal(new[] { 222, 297 }, Size(Path.Combine(Project(d), "1.jpg.tn")));
                // In trial a second page is refused with the trial message.
                Assert.Contains("[message] Trial: " + AppResources.st_trial, d.Run("appbar add"));
                Assert.DoesNotContain("[task]", d.Run("answer " + AppResources.st_makereview_not));
                // Still one image and its thumbnail, both matched by the *.jpg* pattern.
                Assert.Equal(2, Directory.GetFiles(Project(d), "*.jpg*").Length);
            }
        }

        [Fact]
        public void NewPageTakesOnePastTheHighestIndexAndLandscapeThumbnailIs297Wide()
        {
            using (var d = WithProject())
            {
                // Paid mode, so more than one page can be added.
                TrialHelper._isTrial = false;
                Add(d, Photo(d, "p.jpg", 600, 800));
                // A landscape thumbnail is 297 wide: 297 * 700 / 1000 = 207.9, kept as 207 high.
                Add(d, Photo(d, "l.jpg", 1000, 700));
                Assert.Equal(new[] { 297, 207 }, Size(Path.Combine(Project(d), "2.jpg.tn")));
                // Removing the first listed page deletes 1.jpg and leaves only 2.jpg.
                d.Run("hold lbPages 0 remove", "answer ok");
                // The new page is named one past the highest index left, 2 + 1 = 3, rather than
                // the page count plus one, which would also be 2.
                var output = Add(d, Photo(d, "p2.jpg", 300, 400));
                Assert.Contains("#txtCount \"2\"", output);
                Assert.Equal(new[] { 300, 400 }, Size(Path.Combine(Project(d), "3.jpg")));
                Assert.Equal(new[] { 1000, 700 }, Size(Path.Combine(Project(d), "2.jpg")));
            }
        }

        [Fact]
        public void SharedPictureGoesIntoTheProjectOpenedOrCreatedNextWithinTheTrialLimit()
        {
            using (var d = new TestDevice(ScanToPdfAppTests.App))
            {
                // Sharing before any project exists lands on the main menu and copies the picture
                // into the device's pictures folder.
                var output = d.Run("share " + Photo(d, "l.jpg", 1000, 700), "screen");
                Assert.Contains("[page] /MainPage.xaml", output);
                Assert.Contains("#menuGrid", output);
                Assert.True(File.Exists(Path.Combine(d.Data, "pictures", "l.jpg")));
                // The shared picture is imported into the project created next and becomes page 1
                // with a thumbnail.
                output = d.Run("tap new project", "type edProjectName Doc", "tap create", "screen");
                Assert.Contains("#txtCount \"1\"", output);
                Assert.Equal(new[] { 1000, 700 }, Size(Path.Combine(Project(d), "1.jpg")));
                Assert.True(File.Exists(Path.Combine(Project(d), "1.jpg.tn")));

                // Later returns to the page do not import it again.
                d.Run("appbar about", "back");
                Assert.Single(Directory.GetFiles(Project(d), "*.jpg"));

                // A second shared picture waits for the project opened next. In trial that would
                // be a second page, so opening shows the trial message and nothing is added.
                d.Run("share " + Photo(d, "p.jpg", 600, 800), "select lbAllProjects 0");
                Assert.Contains("[message] Trial: " + AppResources.st_trial, d.Run("tap open project"));
                d.Run("answer " + AppResources.st_makereview_not);
                Assert.Single(Directory.GetFiles(Project(d), "*.jpg"));
            }
        }

        [Fact]
        public void PageIsStoredInPicturesThenRemovedOnlyAfterOkAndAnEmptyProjectIsNotSaved()
        {
            using (var d = WithProject())
            {
                Add(d, Photo(d, "p.jpg", 60, 80));
                // Save to pictures writes the page under its own file name, 1.jpg.
                Assert.Contains("[message] : " + AppResources.st_saved, d.Run("hold lbPages 0 save to pictures"));
                d.Run("answer ok");
                Assert.True(File.Exists(Path.Combine(d.Data, "pictures", "1.jpg")));

                Assert.Contains("[message] " + AppResources.st_confirmation + ": " + AppResources.st_removefromproject, d.Run("hold lbPages 0 remove"));
                // Cancel on the confirmation keeps the page.
                Assert.Contains("#txtCount \"1\"", d.Run("answer cancel", "screen"));
                var output = d.Run("hold lbPages 0 remove", "answer ok", "screen");
                Assert.Contains("#txtCount \"0\"", output);
                Assert.False(File.Exists(Path.Combine(Project(d), "1.jpg")));

                // Saving a project with no pages shows the empty-project message, and the name
                // dialog never opens.
                Assert.Contains("[message] : " + AppResources.st_emptyproject, d.Run("appbar save"));
                d.Run("answer ok");
                Assert.DoesNotContain("#editNameGrid", d.Run("screen"));
            }
        }

        [Fact]
        public void TrialRefusesEdit()
        {
            using (var d = WithProject())
            {
                Add(d, Photo(d, "p.jpg", 60, 80));
                // In trial the edit command from the page's held menu is refused.
                var output = d.Run("hold lbPages 0 edit");
                Assert.Contains("[message] Trial: " + AppResources.st_notintrial, output);
                // Declining the review leaves the editor closed.
                Assert.DoesNotContain("EditImage", d.Run("answer " + AppResources.st_makereview_not, "screen"));
            }
        }

        /// <summary>A paid app with one page of that size open in EditImage.</summary>
        static TestDevice Editing(int width, int height)
        {
            var d = WithProject();
            TrialHelper._isTrial = false;
            Add(d, Photo(d, "p.jpg", width, height));
            // Paid mode is set before the page is added, so the edit command opens the editor
            // page.
            Assert.Contains("[page] /EditImage.xaml", d.Run("hold lbPages 0 edit"));
            return d;
        }

        [Fact]
        public void CutTakesTheRectangleBetweenTheBarsAndSaveRewritesImageAndThumbnail()
        {
            using (var d = Editing(600, 800))
            {
                // 600x800 is shown 522x696 at left -21; each drag moves a bar 2 units inward, so
                // the bars leave 79..401 x 109..587, or 100..422 x 109..587 on the image, times 800/696.
                Assert.Contains("Image #cropimage [-21,32 522x696]", d.Run("screen"));
                // Each bar is dragged 5 units inward before the cut.
                d.Run("drag brLeft 5 0", "drag brRight -5 0", "drag brTop 0 5", "drag brBot 0 -5", "appbar cut");
                // After the cut the shown image is narrowed to 470 wide from left 5.
                Assert.Contains("Image #cropimage [5,32 470x696]", d.Run("screen"));
                Assert.Contains("[page] /MainPage.xaml", d.Run("appbar save"));
                Assert.Equal(new[] { 371, 549 }, Size(Path.Combine(Project(d), "1.jpg")));
                // The thumbnail's long side is 297, so its width is 297 * 371 / 549 = 200.7, kept
                // as 200.
                Assert.Equal(new[] { 200, 297 }, Size(Path.Combine(Project(d), "1.jpg.tn")));
            }
        }

        [Fact]
        public void LandscapeCutIsClampedToTheImageAndResetRestoresTheFile()
        {
            using (var d = Editing(1000, 700))
            {
                // Shown 480x336 at top 180; the bars' 107..589 is clamped to the image.
                d.Run("appbar cut", "appbar save");
                // After the clamped cut the stored page is 679 wide and keeps its full 700 height.
                Assert.Equal(new[] { 679, 700 }, Size(Path.Combine(Project(d), "1.jpg")));
                // Reset after the second cut undoes it, so the saved file keeps the size from the
                // first save.
                d.Run("hold lbPages 0 edit", "appbar cut", "appbar reset", "appbar save");
                Assert.Equal(new[] { 679, 700 }, Size(Path.Combine(Project(d), "1.jpg")));
            }
        }

        [Fact]
        public void CutUnderTenPixelsLeavesTheImage()
        {
            using (var d = Editing(12, 12))
            {
                // The bars leave 9x12 image pixels, under the 10-pixel minimum.
                d.Run("appbar cut", "appbar save");
                // The cut is refused and the page keeps its 12x12 size.
                Assert.Equal(new[] { 12, 12 }, Size(Path.Combine(Project(d), "1.jpg")));
            }
        }

        static TestDevice WithOldProject()
        {
            // Built unstarted, so the old items are in place before the first start upgrades them.
            var d = new TestDevice(ScanToPdfAppTests.App, false);
            var items = Path.Combine(d.Store, "items");
            Directory.CreateDirectory(items);
            // Page 2 before page 10, though the store lists 10.jpg first.
            File.WriteAllBytes(Path.Combine(items, "2.jpg"), ScanToPdfAppTests.Jpeg(600, 800));
            File.WriteAllBytes(Path.Combine(items, "10.jpg"), ScanToPdfAppTests.Jpeg(1000, 700));
            d.Device.Start();
            // Opens the upgraded Old Project, the only one listed.
            d.Run("select lbAllProjects 0", "tap open project");
            return d;
        }

        static void AssertPortraitThenLandscape(string pdf)
        {
            // PdfReader parses the saved file, so a malformed PDF fails here.
            using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, doc.PageCount);
                // 595 by 842 points is A4 portrait; the second page swaps the two, so each page
                // follows its photo's orientation.
                Assert.Equal(new[] { 595.0, 842.0 }, new[] { doc.Pages[0].Width.Point, doc.Pages[0].Height.Point });
                Assert.Equal(new[] { 842.0, 595.0 }, new[] { doc.Pages[1].Width.Point, doc.Pages[1].Height.Point });
            }
        }

        [Fact]
        public void SaveDialogKeepsEmptyFieldsRefusesBadNamesAndSavesOnePagePerPhoto()
        {
            using (var d = WithOldProject())
            {
                // The file name defaults to the project's; the empty title keeps the dialog open.
                var output = d.Run("appbar save", "tap save", "screen");
                Assert.Contains("#edFileName \"Old Project\"", output);
                Assert.Contains("#editNameGrid", output);
                // Focus is on the empty title box.
                Assert.Equal("edTitle", ((TextBox)FocusManager.GetFocusedElement()).Name);

                // A slash in the file name is refused with the wrong-file-name message.
                Assert.Contains("[message] : " + AppResources.st_wrongfilename, d.Run("type edTitle Scan", "type edFileName a/b", "tap save"));
                Assert.Contains("#editNameGrid", d.Run("answer ok", "screen"));

                Assert.Contains("[message] : " + AppResources.st_filesaved, d.Run("type edFileName Scan", "tap save"));
                Assert.DoesNotContain("#editNameGrid", d.Run("answer ok", "screen"));
                // The file lands in the store's saved folder under the typed name plus .pdf.
                AssertPortraitThenLandscape(Path.Combine(d.Store, "saved", "Scan.pdf"));
            }
        }

        [Fact]
        public void OwnWriterSavesAValidPdfWithOnePagePerPhoto()
        {
            using (var d = WithOldProject())
            {
                // SavePdf runs posted on the device's UI thread with pages built by hand, skipping
                // the save dialog, so only the writer is checked.
                d.Device.Post(() =>
                {
                    var project = new ProjectItem { ProjectName = "Old Project", ProjectFolder = "1" };
                    // Pages 2 and 10 in that order give portrait then landscape, as
                    // AssertPortraitThenLandscape expects.
                    var pages = new ObservableCollection<PageItemClass>(new[] { 2, 10 }.Select(i => new PageItemClass("1") { FileName = i + ".jpg", IndexID = i }));
                    new SavePdf().SaveProject(new ProgressIndicator(), "Own.pdf", "Own", pages, project);
                });
                // The writer's file-saved message shows it finished; answering it dismisses it.
                Assert.Contains("[message] : " + AppResources.st_filesaved, d.Run("answer ok"));
                var pdf = Path.Combine(d.Store, "saved", "Own.pdf");
                // A PDF ends with the %%EOF marker; trailing whitespace is trimmed first.
                Assert.EndsWith("%%EOF", File.ReadAllText(pdf).TrimEnd());
                AssertPortraitThenLandscape(pdf);
                // The embedded JPEG ends at its end marker, with nothing after it.
                using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                    Assert.Equal(new byte[] { 0xFF, 0xD9 }, doc.Pages[0].Resources.Elements.GetDictionary("/XObject").Elements.GetDictionary("/I2").Stream.Value.TakeLast(2));
            }
        }

        [Fact]
        public void FileNamesWithReservedCharactersAreRefused()
        {
            // Each of the seven characters \ / ? " < > | placed inside a name makes it invalid,
            // while a name with a space and a digit is accepted.
            foreach (var c in "\\/?\"<>|")
                Assert.False(Utils.IsFileNameValid("a" + c + "b.pdf"));
            Assert.True(Utils.IsFileNameValid("Scan 1.pdf"));
        }
    }
}
