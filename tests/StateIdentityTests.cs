/*
 * xUnit tests that pin down how state identifiers behave. They check value equality and hashing,
 * and that the runtime type counts toward equality. They also cover the text form, how chains
 * built with Cons relate through Implements and Stringify, and that only the full reset state
 * reports IsReset. Each test builds its own objects, so no state is shared.
 */
using System.Linq;
using CefSharp;
using CefSharpShared.States;
using Utilities;
using Xunit;

namespace CefSharpShared.Tests
{
    public class StateIdentityTests
    {
        /// <summary>
        /// Builds selectors with element index 0, so two calls with the same CSS string give equal
        /// selectors. The "[0]" in the expected ToString text below matches that index.
        /// </summary>
        static ElementSelector Selector(string css)
        {
            return new ElementSelector(new ElementsSelector("", css), 0);
        }

        [Fact]
        public void IdentifiersCompareByValueAndType()
        {
            var click = new ClickElementStateIdentifier(Selector("#go"), true);
            var same = new ClickElementStateIdentifier(Selector("#go"), true);

            Assert.Equal(click, same);
            Assert.Equal(click.GetHashCode(), same.GetHashCode());
            // Changing only the boolean argument must break equality, so that value takes part in
            // comparison.
            Assert.NotEqual(click, new ClickElementStateIdentifier(Selector("#go"), false));
            // The explicit type argument lets objects of two different identifier classes be
            // compared. The test expects equal arguments in different classes to be unequal.
            Assert.NotEqual<StateIdentifier>(click, new FindElementStateIdentifier(Selector("#go")));
            Assert.NotEqual<StateIdentifier>(new MouseDownAtStateIdentifier(1, 2, MouseButtonType.Left), new MouseUpAtStateIdentifier(1, 2, MouseButtonType.Left));
            Assert.Equal(new TypeTextStateIdentifier(Selector("i"), "a"), new TypeTextStateIdentifier(Selector("i"), "a"));
            // A null first argument must still compare equal by value.
            Assert.Equal(new HandleDownloadStateIdentifier(null, "s", "f"), new HandleDownloadStateIdentifier(null, "s", "f"));
            Assert.Equal("Click: #go[0]", click.ToString());
            Assert.Equal("MouseDownAt (Right): 1, 2", new MouseDownAtStateIdentifier(1, 2, MouseButtonType.Right).ToString());
        }

        [Fact]
        public void ChildImplementsItsParent()
        {
            // Cons prepends a link to a chain. Stringify prints the oldest link first and joins
            // links with " -> ", as the assertion on parent shows.
            var parent = new UrlResetStateIdentifier("http://a.test/").Cons(() => States.States.ResetIdentity);
            var child = new ChildStateIdentifier(parent).Cons(() => LinkedList.Unit<StateIdentifier>(new CustomStateIdentifier("x")));

            Assert.Equal(2, child.Ancestry().Count());
            // A chain implements itself and its ancestors, but never the other way round.
            Assert.True(child.Implements(parent));
            Assert.True(child.Implements(child));
            Assert.False(parent.Implements(child));
            Assert.Equal("FullReset -> UrlReset: http://a.test/", parent.Stringify());
            // The child's text puts its own link first and nests the parent's full Stringify
            // inside "Child (...)".
            Assert.Equal("'x' -> Child (FullReset -> UrlReset: http://a.test/)", child.Stringify());
        }

        [Fact]
        public void OnlyTheFullResetIsReset()
        {
            Assert.True(States.States.Reset().IsReset());
            Assert.False(States.States.JustLoad("http://a.test/").IsReset());
            Assert.False(States.States.Current().IsReset());
        }
    }
}
