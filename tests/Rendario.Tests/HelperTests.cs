/*
 * Checks how ExceptionHelper.FindException searches the inner-exception chain, and the payload
 * properties of the generic event-argument classes.
 */
using System;
using System.IO;
using Xunit;

namespace Rendario.Tests
{
    public class HelperTests
    {
        [Fact]
        public void FindExceptionWalksTheInnerChain()
        {
            FileNotFoundException deep = new FileNotFoundException("deep");
            // The chain runs from the outer InvalidOperationException to a plain Exception and
            // then to the FileNotFoundException.
            Exception outer = new InvalidOperationException("outer", new Exception("middle", deep));

            Assert.Same(deep, ExceptionHelper.FindException<FileNotFoundException>(outer));
            // A subclass matches, and the first match from the outside wins.
            Assert.Same(deep, ExceptionHelper.FindException<IOException>(outer));
            // The search includes the exception passed in. When no type matches, or when the start
            // is null, it returns null.
            Assert.Same(outer, ExceptionHelper.FindException<Exception>(outer));
            Assert.Null(ExceptionHelper.FindException<ArgumentException>(outer));
            Assert.Null(ExceptionHelper.FindException<Exception>(null));
        }

        [Fact]
        public void EventArgsCarryTheirPayload()
        {
            // ChangedEventArgs carries an old value and a new value, while EventArgs carries a
            // single Data value.
            ChangedEventArgs<int> changed = new ChangedEventArgs<int>(1, 2);
            EventArgs<string> done = new EventArgs<string>("payload");

            Assert.Equal(1, changed.OldValue);
            Assert.Equal(2, changed.NewValue);
            Assert.Equal("payload", done.Data);
        }
    }
}
