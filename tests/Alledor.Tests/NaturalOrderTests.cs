using System;
using Xunit;

namespace Alledor.Tests
{
	public class NaturalOrderTests
	{
		[Theory]
		[InlineData("a2", "a10", -1)] // runs of digits compare by value
		[InlineData("第2話", "第10話", -1)]
		[InlineData("x2y10", "x10y2", -1)] // the first run that differs decides
		[InlineData("a99999999999999999999", "a100000000000000000000", -1)] // longer than any integer type
		[InlineData("file10b", "file10A", 1)] // equal numbers: the rest decides
		[InlineData("ABC", "abc", 0)] // case is ignored, beyond ASCII too
		[InlineData("ÉTÉ", "été", 0)]
		[InlineData("b", "A", 1)]
		[InlineData("a", "a1", -1)] // a prefix comes first
		public void StringsCompareInNaturalOrder(string x, string y, int expected)
		{
			var comparer = new NaturalStringComparer();
			Assert.Equal(expected, Math.Sign(comparer.Compare(x, y)));
			Assert.Equal(-expected, Math.Sign(comparer.Compare(y, x)));
		}
	}
}
