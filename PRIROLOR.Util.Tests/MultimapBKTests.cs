/*
 * Checks that a MultimapBK enumerator made on an empty map goes on to see keys and values added
 * after it was made.
 */
using Xunit;

namespace PRIROLOR.Util.Tests
{
    public class MultimapBKTests
    {
        // The crawler and the update threads walk the map while pages are still being added
        [Fact]
        public void Enumerators_SeeKeysAndValuesAddedAfterThem()
        {
            MultimapBK<string, string> map = new MultimapBK<string, string>();
            MultimapBK<string, string>.MultimapEnum pages = map.GetEnumerator();
            // There is no key yet, so the enumerator stays before the first key.
            Assert.False(pages.MoveNext());

            map.Add("a", "");
            Assert.True(pages.MoveNext());
            Assert.Equal("a", pages.Current.Key);
            Assert.True(pages.Current.Value.MoveNext());
            Assert.Equal("", pages.Current.Value.Current);
            // The failed MoveNext leaves the value walker on the place of the next value, so the
            // value added next shows through Current without another MoveNext.
            Assert.False(pages.Current.Value.MoveNext());

            map.Add("a", "page a");
            Assert.Equal("page a", pages.Current.Value.Current);
            Assert.False(pages.MoveNext());

            map.Add("b", "");
            Assert.True(pages.MoveNext());
            Assert.Equal("b", pages.Current.Key);
            // GetFirstItem gives the first value added, not the latest.
            Assert.Equal("", map.GetFirstItem("a"));
        }
    }
}
