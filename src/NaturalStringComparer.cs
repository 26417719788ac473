/*
 * Compares strings through NativeMethods.StrCmpLogicalW wherever an IComparer<string> is expected.
 */
using System.Collections.Generic;

namespace Alledor
{
	class NaturalStringComparer : IComparer<string>
	{
		// Methods

		public int Compare(string x, string y)
		{
			return NativeMethods.StrCmpLogicalW(x, y);
		}
	}
}
