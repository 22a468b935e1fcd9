/*
 * Exercises how the toolkit routes wheel, keyboard, text and mouse input through a control tree,
 * and the layout arithmetic of stack panels and anchored popups. Each input test builds a tree,
 * wraps it with Offscreen.Root and renders it once so every control has bounds. It then feeds
 * events to the root and checks where they land. Wheel latching and focus are static on Control,
 * so tests restore the wheel clock and dispose the root in finally blocks. The search test
 * installs a queue-backed SynchronizationContext so posted work runs only when the test pumps it.
 */
using System.Drawing;
using SkiaSharp;
using syrarix.Data;
using syrarix.UI.Core;

namespace syrarix.Tests.UICore;

[Collection("UICore")]
public class InputRoutingTests
{
    /// <summary>A scrollable panel of ten 40-pixel rows, taller than the 100 pixels it shows.</summary>
    private static StackPanel ScrollList()
    {
        // Left alignment with a fixed width of 100 keeps each list 100 pixels wide. Side by side
        // in a 200-pixel row, the left list covers x 0 to 100 and the right one x 100 to 200.
        var list = new StackPanel { IsScrollable = true, EnableDropShadow = false, FixedWidth = 100, FixedHeight = 100, HorizontalAlignment = HorizontalAlignment.Left };
        for (int i = 0; i < 10; i++)
            list.AddChild(new Label($"Row {i}") { FixedHeight = 40, IsEditable = false });
        return list;
    }

    [Fact]
    public void WheelEventsLatchToTheListThatTookThePreviousOneForHalfASecond()
    {
        var left = ScrollList();
        var right = ScrollList();
        var row = new StackPanel { Orientation = Orientation.Horizontal, EnableDropShadow = false };
        row.AddChild(left);
        row.AddChild(right);
        var root = Offscreen.Root(row);
        Offscreen.Render(root, 200, 100).Dispose();
        long now = 1000;
        var clock = Control.WheelClock;
        // The static wheel clock now reads the local now, so the test sets the time of each event;
        // the original clock is put back in finally.
        Control.WheelClock = () => now;
        try
        {
            // One notch down (-1) over the left list at time 1000 scrolls it by 30 pixels.
            root.ProcessMouseWheel(new PointF(50, 50), -1);
            Assert.Equal(30, left.VerticalScrollOffset);

            // Within the latch the wheel keeps scrolling the left list though the pointer is over the right one.
            now += 400;
            root.ProcessMouseWheel(new PointF(150, 50), -1);
            Assert.Equal(60, left.VerticalScrollOffset);
            Assert.Equal(0, right.VerticalScrollOffset);

            // The latch runs from the last wheel event; once it lapses the hit list takes over.
            now += 501;
            // The previous event was at 1400 and this one is at 1901, 501 ms later and just past
            // the half second. Counted from the first event at 1000, the latch would have lapsed
            // before the second event.
            root.ProcessMouseWheel(new PointF(150, 50), -1);
            Assert.Equal(60, left.VerticalScrollOffset);
            Assert.Equal(30, right.VerticalScrollOffset);
            Assert.Same(right, Control.WheelLatchTargetForTests);

            // A disposed latch target is dropped and the wheel goes to what is hit.
            right.Dispose();
            now += 10;
            // This is only 10 ms after the event the right list took, so without the disposal the
            // latch would still hold. The left list, hit at (50, 50), goes from 60 to 90.
            root.ProcessMouseWheel(new PointF(50, 50), -1);
            Assert.Equal(90, left.VerticalScrollOffset);
        }
        finally
        {
            Control.WheelClock = clock;
            root.Dispose();
        }
    }

    [Fact]
    public void KeysAndTextGoToTheFocusedBoxUntilAPressElsewhereTakesFocusAway()
    {
        var box = new TextBox { FixedWidth = 150, FixedHeight = 24, HorizontalAlignment = HorizontalAlignment.Left };
        var button = new Button("Done") { FixedWidth = 80, FixedHeight = 24, HorizontalAlignment = HorizontalAlignment.Left };
        var stack = new StackPanel { EnableDropShadow = false, Spacing = 10 };
        stack.AddChild(box);
        stack.AddChild(button);
        var root = Offscreen.Root(stack);
        Offscreen.Render(root, 200, 80).Dispose();
        try
        {
            Offscreen.Click(root, Offscreen.Center(box));
            Assert.True(Control.HasActiveFocus);
            root.ProcessTextInput("ab");
            // Backspace removes the b just typed, so the box holds "ac" once the c follows.
            root.ProcessKeyDown(ControlKey.Backspace, false, false, false);
            root.ProcessTextInput("c");
            Assert.Equal("ac", box.Text);

            Offscreen.Click(root, Offscreen.Center(button));
            Assert.False(Control.HasActiveFocus);
            Assert.False(box.IsEditing);
            // With focus gone, text sent to the root reaches no box, and the box keeps "ac".
            root.ProcessTextInput("z");
            Assert.Equal("ac", box.Text);
        }
        finally
        {
            root.Dispose();
        }
    }

    /// <summary>Runs posted work on the test thread, so a search's delayed lookup runs when pumped.</summary>
    private sealed class PumpedContext : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();
        /// <summary>
        /// Only Post is queued. Send is not overridden and keeps SynchronizationContext's default,
        /// which runs the callback at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public void PumpUntil(Func<bool> done)
        {
            // Pumps for at most three seconds and waits up to 100 ms for each item. A lookup that
            // never arrives ends the loop, and the test's next assertion fails rather than the
            // test hanging.
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (!done() && DateTime.UtcNow < deadline)
                if (_queue.TryTake(out var item, 100)) item.Work(item.State);
        }
    }

    [Fact]
    public void AFailedSearchDoesNotStandInForAnEarlierQueryTypedAgain()
    {
        var queries = new List<string>();
        var search = new SearchControl("", startEditing: false)
        {
            FixedWidth = 300,
            SearchHandler = (query, _) =>
            {
                // Every query is recorded; "food" gets a faulted task and any other query gets one
                // result.
                queries.Add(query);
                return query == "food"
                    ? Task.FromException<IEnumerable<SearchResult>>(new InvalidOperationException("offline"))
                    : Task.FromResult<IEnumerable<SearchResult>>([new SearchResult { Label = "Foo Street" }]);
            }
        };
        var root = Offscreen.Root(search);
        Offscreen.Render(root, 320, 40).Dispose();
        var previous = SynchronizationContext.Current;
        var context = new PumpedContext();
        // Installed after the first render, so the lookups scheduled by typing are queued here;
        // the previous context is restored in finally.
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            Offscreen.Click(root, Offscreen.Center(search));
            root.ProcessTextInput("foo");
            // Each pump waits for one more handler call: "foo", then "food" after the extra d,
            // then "foo" again after the backspace.
            context.PumpUntil(() => queries.Count == 1);
            root.ProcessTextInput("d");
            context.PumpUntil(() => queries.Count == 2);
            // Back to the query that succeeded: it is looked up again, not answered by the error row.
            root.ProcessKeyDown(ControlKey.Backspace, false, false, false);
            context.PumpUntil(() => queries.Count == 3);
            Assert.Equal(new[] { "foo", "food", "foo" }, queries);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            root.Dispose();
        }
    }

    [Fact]
    public void HomeAfterEndOnTheFirstOfTwoLinesStaysOnThatLine()
    {
        var box = new TextBox { Text = "ab\ncd", FixedWidth = 150, FixedHeight = 60, HorizontalAlignment = HorizontalAlignment.Left };
        var root = Offscreen.Root(box);
        Offscreen.Render(root, 200, 80).Dispose();
        try
        {
            Offscreen.Click(root, Offscreen.Center(box));
            // ArrowUp brings the caret onto the first line. End then moves it to the end of "ab",
            // just before the line break, and Home must return to the start of "ab" rather than of
            // "cd".
            root.ProcessKeyDown(ControlKey.ArrowUp, false, false, false);
            root.ProcessKeyDown(ControlKey.Home, false, false, false);
            root.ProcessKeyDown(ControlKey.End, false, false, false);
            root.ProcessKeyDown(ControlKey.Home, false, false, false);
            root.ProcessTextInput("x");
            Assert.Equal("xab\ncd", box.Text);
        }
        finally
        {
            root.Dispose();
        }
    }

    [Fact]
    public void HitTestFindsTheTopmostVisibleControlInsideItsParent()
    {
        var under = new Button("Under") { FixedWidth = 100, FixedHeight = 40 };
        var over = new Button("Over") { FixedWidth = 100, FixedHeight = 40 };
        // A LayeredPanel with zero padding lays both 100 by 40 buttons over the same area, and the
        // later child, over, is hit first.
        var root = new LayeredPanel { EnableDropShadow = false, Padding = new Padding(0) };
        root.AddChild(under);
        root.AddChild(over);
        Offscreen.Render(root, 100, 40).Dispose();
        var point = new PointF(50, 20);

        Assert.Same(over, root.HitTestDeep(point));
        over.Visible = false;
        Assert.Same(under, root.HitTestDeep(point));
        // A point outside the parent excludes its children even where they overflow.
        under.Bounds = new RectangleF(0, 0, 300, 40);
        // The bounds set after layout widen under to 300 while the root stays 100 wide, so (150,
        // 20) is inside under but outside the root.
        Assert.Null(root.HitTestDeep(new PointF(150, 20)));
        root.Dispose();
    }

    [Fact]
    public void AMaterialTileReleasedJustOutsideItEndsThePressAndSelectsIt()
    {
        // Left aligned at the root's origin with zero padding, the 64-pixel tile spans x 0 to 64.
        var tile = new AssetThumbnail("Concrete") { FixedWidth = 64, FixedHeight = 80, HorizontalAlignment = HorizontalAlignment.Left };
        var selected = new List<string>();
        tile.Selected += selected.Add;
        var root = Offscreen.Root(tile);
        Offscreen.Render(root, 200, 100).Dispose();
        try
        {
            // Pressed 2 px inside the right edge, released 2 px outside it: within the drag threshold.
            root.ProcessMouseDown(new PointF(62, 40), MouseButton.Left, false, false, false);
            // Only down and up are sent, with no ProcessMouseClick, so the selection comes from
            // the release itself after a 4-pixel move.
            root.ProcessMouseUp(new PointF(66, 40), MouseButton.Left, false, false, false);
            Assert.Equal(new[] { "Concrete" }, selected);
        }
        finally
        {
            root.Dispose();
        }
    }
}

[Collection("UICore")]
public class LayoutRuleTests
{
    [Fact]
    public void StretchingChildrenShareTheSpaceLeftByFixedOnesAndSpacing()
    {
        var a = new Label("a") { FixedHeight = 30, VerticalAlignment = VerticalAlignment.Stretch, IsEditable = false };
        var fixedChild = new Label("b") { FixedHeight = 40, IsEditable = false };
        var c = new Label("c") { FixedHeight = 50, VerticalAlignment = VerticalAlignment.Stretch, IsEditable = false };
        var stack = new StackPanel { Spacing = 10, EnableDropShadow = false };
        stack.AddChild(a);
        stack.AddChild(fixedChild);
        stack.AddChild(c);

        stack.Measure(new SizeF(100, 200));
        stack.Arrange(new RectangleF(0, 0, 100, 200));

        // 200 - 40 - 2 * 10 = 140 left, split evenly from the largest stretch request (50): 70 each.
        Assert.Equal(new[] { 0f, 80f, 130f }, new[] { a.Bounds.Y, fixedChild.Bounds.Y, c.Bounds.Y });
        // a takes y 0 to 70, 10 of spacing puts b at 80 to 120, and another 10 puts c at 130. The
        // fixed child keeps 40, while the stretch children, which asked for 30 and 50, both get
        // 70.
        Assert.Equal(new[] { 70f, 40f, 70f }, new[] { a.Bounds.Height, fixedChild.Bounds.Height, c.Bounds.Height });
    }

    [Fact]
    public void ChildAlignmentPlacesTheGroupWhenNothingStretches()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, EnableDropShadow = false };
        var first = new Label("x") { FixedWidth = 20, IsEditable = false };
        var second = new Label("y") { FixedWidth = 30, IsEditable = false };
        stack.AddChild(first);
        stack.AddChild(second);

        // Lays the stack out again after each change of alignment and returns both children's left
        // edges.
        float[] StartsFor(LayoutAlignment alignment)
        {
            stack.ChildAlignment = alignment;
            stack.Measure(new SizeF(200, 20));
            stack.Arrange(new RectangleF(0, 0, 200, 20));
            return [first.Bounds.X, second.Bounds.X];
        }

        // The group is 20 + 10 + 30 = 60 wide in 200. Start puts it at 0, End at 200 - 60 = 140
        // and Center at 140 / 2 = 70, each with the second child 30 further on.
        Assert.Equal(new[] { 0f, 30f }, StartsFor(LayoutAlignment.Start));
        Assert.Equal(new[] { 140f, 170f }, StartsFor(LayoutAlignment.End));
        Assert.Equal(new[] { 70f, 100f }, StartsFor(LayoutAlignment.Center));
        // SpaceBetween pins the first child to 0 and the 30-wide second child to 200 - 30 = 170,
        // leaving the gap wider than the spacing.
        Assert.Equal(new[] { 0f, 170f }, StartsFor(LayoutAlignment.SpaceBetween));
    }

    [Fact]
    public void AnchoredPopupsSitOutsideTheAnchorOnTheNamedSide()
    {
        var anchor = new RectangleF(0, 0, 100, 20);
        var size = new SizeF(60, 30);

        // The anchor is 100 by 20 at the origin and the popup 60 by 30. Below means y 20 and above
        // y -30. BottomCenter and Top centre x at 50 - 30 = 20. Right starts at x 100 with y 10 -
        // 15 = -5, centred on the anchor's height. In the shadow case, -44 is the 60-pixel width
        // left of the anchor, moved back by 16, which is 2 × 8.
        Assert.Equal(new PointF(0, 20), Control.GetAnchoredPosition(anchor, size, Anchor.BottomLeftAlignedBelow));
        Assert.Equal(new PointF(20, 20), Control.GetAnchoredPosition(anchor, size, Anchor.BottomCenter));
        Assert.Equal(new PointF(20, -30), Control.GetAnchoredPosition(anchor, size, Anchor.Top));
        Assert.Equal(new PointF(100, -5), Control.GetAnchoredPosition(anchor, size, Anchor.Right));
        // A left popup is pulled back over the anchor by its shadow so the visible edges meet.
        Assert.Equal(new PointF(-44, 20), Control.GetAnchoredPosition(anchor, size, Anchor.BottomLeft, true, new Padding(8)));
        // Here the popup's right edge meets the anchor's at 40 + 60 = 100, and its bottom meets
        // the anchor's bottom at -10 + 30 = 20, so it covers the anchor.
        Assert.Equal(new PointF(40, -10), Control.GetAnchoredPosition(anchor, size, Anchor.BottomRight, false));
    }
}
