/*
 * Checks how page expressions are turned into page numbers for a given page total.
 */
using System;
using Xunit;

namespace WelsaTec.OCR.Tests
{
    public class PageSelectionTests
    {
        /// <summary>
        /// A blank expression means all pages. Ranges may be open at either end or use en or em
        /// dashes. Pages past the total are dropped as long as at least one page remains.
        /// </summary>
        [Theory]
        [InlineData("all", 4, "1,2,3,4")]
        [InlineData(" ", 3, "1,2,3")]
        [InlineData("5,1-3", 10, "1,2,3,5")]
        [InlineData("8-", 10, "8,9,10")]
        [InlineData("-2", 10, "1,2")]
        [InlineData("2–3,4—5", 10, "2,3,4,5")]
        [InlineData("2,7,9-12", 4, "2")]
        public void SelectsSortedUniquePages(string expression, int total, string expected)
        {
            Assert.Equal(expected, string.Join(",", PageSelection.Select(expression, total)));
        }

        /// <summary>
        /// Each expression must fail with a message starting OCR-E104, including selections that
        /// leave no page within a total of 5.
        /// </summary>
        [Theory]
        [InlineData("3-1")]
        [InlineData("1-2-3")]
        [InlineData("1,,2")]
        [InlineData("-")]
        [InlineData("x")]
        [InlineData("7-9")]
        [InlineData("9")]
        public void RejectsBadOrEmptySelections(string expression)
        {
            var error = Assert.ThrowsAny<ArgumentException>(() => PageSelection.Select(expression, 5));
            Assert.StartsWith("OCR-E104", error.Message);
        }
    }
}
