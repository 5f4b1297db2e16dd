/*
 * Checks the example app's message box, its version label and the review prompt on a test device,
 * and then the review counter rules by calling the check in process. The device tests drive the
 * app with text commands through TestDevice.Run, such as "tap", "answer" and "screen", and read
 * the printed output. The counter test reads the two saved settings between calls, so the order of
 * the calls matters: each assertion depends on every call made before it.
 */
using System.IO.IsolatedStorage;
using Daltedor.Utils;
using WindowsPhone.Host;
using Xunit;

namespace Tests
{
    public class DaltedorUtilsTests
    {
        /// <summary>
        /// The example app's assembly, which each TestDevice here starts.
        /// </summary>
        static readonly System.Reflection.Assembly Example = typeof(UtilsExample.App).Assembly;

        [Fact]
        public void MessageBoxReturnsTheChosenButtonOrNoneWhenDismissed()
        {
            using (var d = new TestDevice(Example))
            {
                // Tapping "message" prints the box's title, text and buttons and leaves it
                // waiting; the next "answer" picks a button by its label, or "none" to dismiss it.
                Assert.Contains("[message] Example: Which one? [first, second]", d.Run("tap message"));
                Assert.Contains("#txtResult \"Button2\"", d.Run("answer second", "screen"));
                d.Run("tap message");
                Assert.Contains("#txtResult \"None\"", d.Run("answer none", "screen"));
                // Answering runs the call with "ok" as the reply; "ok" is the first of the three
                // button labels, so the result is Button1.
                Assert.Equal(EEMessageBoxResult.Button1, TestDevice.Answering(() => EEMessageBox.Show("t", "c", "ok", null, null), "ok"));
            }
        }

        [Fact]
        public void ExamplePageShowsItsAssemblyVersion()
        {
            using (var d = new TestDevice(Example))
                Assert.Contains("#txtVersion \"version 1.2.0.0\"", d.Run("screen"));
            // Reads the version out of the "Version=" part of an assembly's full name, with no
            // running device needed.
            Assert.Equal("3.4.5.6", StaticHelper.GetAssemblyVersion("Some, Version=3.4.5.6"));
        }

        [Fact]
        public void ReviewPromptComesOnTheSeventhTapAndYesEndsItAcrossRestarts()
        {
            using (var d = new TestDevice(Example))
            {
                // Six taps pass without a prompt, and the seventh asks, which matches the counters
                // traced in ReviewRules.
                for (int i = 0; i < 6; i++) Assert.DoesNotContain("[message]", d.Run("tap review"));
                Assert.Contains("[message] Review: Would you rate this app? [yes, not now]", d.Run("tap review"));
                Assert.Contains("[task] MarketplaceReviewTask", d.Run("answer yes"));
                // Starting the app again keeps its saved settings, so the "yes" given before still
                // stops every later prompt.
                d.Device.Start();
                for (int i = 0; i < 7; i++) Assert.DoesNotContain("[message]", d.Run("tap review"));
            }
        }

        static IsolatedStorageSettings Settings { get { return IsolatedStorageSettings.ApplicationSettings; } }

        /// <summary>
        /// The three reply labels passed here are the ones the Answering calls below choose
        /// between.
        /// </summary>
        static void Check() { ReviewCh.CheckReview("m", "c", "yes", "not now", "never"); }

        [Fact]
        public void ReviewRules()
        {
            using (var d = new TestDevice(Example, false))
            {
                // The first call only seeds the counters.
                Check();
                // After the first call the countdown holds 5 and the tier holds 1, with no prompt
                // shown.
                Assert.Equal(5, Settings["ms.ch.review"]);
                Assert.Equal(1, Settings["ms.ch.tier"]);
                for (int i = 0; i < 5; i++) Check();
                // The next five calls count down without asking, so the sixth call after seeding
                // is the one that asks.
                Assert.False(PhoneHost.IsAsking);
                // "not now" and a dismissed box both wait five calls and raise the tier.
                TestDevice.Answering(() => { Check(); return 0; }, "not now");
                // "not now" moves the tier from 1 to 2.
                Assert.Equal(2, Settings["ms.ch.tier"]);
                for (int i = 0; i < 5; i++) Check();
                TestDevice.Answering(() => { Check(); return 0; }, "none");
                Assert.Equal(3, Settings["ms.ch.tier"]);
                // A dismissed box also raises the tier, from 2 to 3, and sets the countdown back
                // to 5.
                Assert.Equal(5, Settings["ms.ch.review"]);
                // Tier 4 returns at once, saving nothing.
                Settings["ms.ch.tier"] = 4;
                Settings["ms.ch.review"] = 0;
                Check();
                // The countdown stays at 0, which shows that nothing was saved at tier 4.
                Assert.Equal(0, Settings["ms.ch.review"]);
            }
        }
    }
}
