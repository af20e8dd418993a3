/*
 * Checks the app's UI helpers. Dispatch stores calls with their arguments and replays them on the
 * UI dispatcher, and UiUtils.UI runs an action on that dispatcher. Also covered are EnumValue's
 * mapping between enum fields and attribute strings, and the app bar colour, string joining and
 * header text helpers. Tests run off the UI thread. OnUi posts work to the dispatcher and waits
 * for it, which also makes it a barrier behind work queued earlier.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GalleTro;
using Microsoft.Phone.Shell;
using Xunit;

namespace Tests.GalleTro
{
    /// <summary>
    /// Small carries an EnumValue attribute with a value and a description. Large has none, so
    /// lookups fall back to its field name.
    /// </summary>
    public enum Size
    {
        [EnumValue("s", "small")]
        Small,
        Large
    }

    public class DispatchTests
    {
        /// <summary>
        /// BeginInvoke queues in order, so this returns only after everything queued before it has
        /// run. It fails if that takes more than five seconds.
        /// </summary>
        static void OnUi(Action a)
        {
            var done = new ManualResetEventSlim();
            Deployment.Current.Dispatcher.BeginInvoke(() => { a(); done.Set(); });
            Assert.True(done.Wait(5000));
        }

        [Fact]
        public void RunReplaysCapturedCallsInOrderOnTheUiThread()
        {
            var seen = new List<string>();
            var gate = new ManualResetEventSlim();
            var dispatch = new Dispatch();
            string text = "one";
            // The first action blocks the UI thread until gate is set. The later actions cannot
            // run before it, which lets the test see Run return early.
            dispatch.Add(() => { gate.Wait(5000); seen.Add("none:" + Deployment.Current.Dispatcher.CheckAccess()); });
            dispatch.Add(s => seen.Add(s), text);
            dispatch.Add((a, b) => seen.Add(a + b), "t", 2);
            dispatch.Add((a, b, c) => seen.Add(a + b + c), "t", 3, 'x');
            dispatch.Add((a, b, c, d) => seen.Add(a + b + c + d), "t", 4, 'y', "z");
            // Changing text after Add shows that the argument was captured when Add was called, so
            // "one" is replayed.
            text = "changed";

            dispatch.Run();
            // Run queued the calls and returned without waiting for them.
            Assert.Empty(seen);
            gate.Set();
            OnUi(() => { });

            Assert.Equal(new[] { "none:True", "one", "t2", "t3x", "t4yz" }, seen);
            // Run also clears the stored actions.
            Assert.Empty(dispatch.Actions);
        }

        [Fact]
        public void UiRunsInlineOnTheUiThreadAndQueuesElsewhere()
        {
            // The test thread is not the UI thread, so this first call has to be queued.
            Assert.False(Deployment.Current.Dispatcher.CheckAccess());
            var ran = new ManualResetEventSlim();
            bool onUi = false;
            UiUtils.UI(() => { onUi = Deployment.Current.Dispatcher.CheckAccess(); ran.Set(); });
            Assert.True(ran.Wait(5000));
            Assert.True(onUi);

            bool inline = false;
            // On the UI thread, UI runs the action before returning, so inner is already true when
            // read.
            OnUi(() => { bool inner = false; UiUtils.UI(() => inner = true); inline = inner; });
            Assert.True(inline);
        }
    }

    public class EnumValueTests
    {
        [Fact]
        public void MapsFieldsToValuesAndBack()
        {
            Assert.Equal("s", EnumValue.ToString(Size.Small));
            Assert.Equal("Large", EnumValue.ToString(Size.Large));
            Assert.Equal(Size.Small, EnumValue.GetValueFromDescription<Size>("s"));
            Assert.Equal(Size.Large, EnumValue.GetValueFromDescription<Size>("Large"));
            Assert.Equal("small", EnumValue.Get(Size.Small).Description);
            Assert.Null(EnumValue.Get(Size.Large));
        }

        [Fact]
        public void RejectsUnknownValuesAndNonEnums()
        {
            Assert.Throws<ArgumentException>(() => EnumValue.GetValueFromDescription<Size>("Medium"));
            Assert.Throws<InvalidOperationException>(() => EnumValue.GetValueFromDescription<int>("1"));
        }
    }

    public class UiUtilsTests
    {
        [Fact]
        public void AtelierColoursFollowTheTheme()
        {
            var bar = new ApplicationBar();
            UiUtils.SetupAppBarColorAtelier(bar, true);
            Assert.Equal(Color.FromArgb(255, 35, 41, 45), bar.BackgroundColor);
            Assert.Equal(Color.FromArgb(255, 254, 254, 254), bar.ForegroundColor);
            UiUtils.SetupAppBarColorAtelier(bar, false);
            Assert.Equal(Color.FromArgb(255, 220, 214, 210), bar.BackgroundColor);
            Assert.Equal(Color.FromArgb(255, 1, 1, 1), bar.ForegroundColor);
            Assert.Equal(0.999, bar.Opacity);
        }

        [Fact]
        public void CollectStringsSkipsBlanksAndSeparatesKeptItems()
        {
            // Nulls and empty strings are dropped, and the separator goes only between kept items.
            Assert.Equal("a; b", UiUtils.CollectStrings(new[] { null, "a", "", "b", null }, "; "));
            Assert.Equal("", UiUtils.CollectStrings(new[] { "", null }));
        }

        [Fact]
        public void InsertTextWithHeaderWritesABoldHeaderThenTheText()
        {
            var tb = new TextBlock();
            // The header becomes a bold run with a trailing space, and the text follows as a plain
            // run.
            tb.InsertTextWithHeader("Name:", "Rex");
            Assert.Equal(2, tb.Inlines.Count);
            Run header = Assert.IsType<Run>(tb.Inlines[0]);
            Assert.Equal("Name: ", header.Text);
            Assert.Equal(FontWeights.Bold, header.FontWeight);
            Assert.Equal("Rex", ((Run)tb.Inlines[1]).Text);

            // Passes a whitespace-only header and then a null text; the second run still reads Rex
            // afterwards.
            tb.InsertTextWithHeader(" ", "other");
            tb.InsertTextWithHeader("Name:", null);
            Assert.Equal("Rex", ((Run)tb.Inlines[1]).Text);
        }
    }
}
