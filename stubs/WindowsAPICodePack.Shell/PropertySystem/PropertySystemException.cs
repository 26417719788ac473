// Stands in for Microsoft.WindowsAPICodePack.Shell.PropertySystem.PropertySystemException of the
// Microsoft.WindowsAPICodePack package. Like the original, it carries the failure that caused it
// as its inner exception.
using System;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
	public class PropertySystemException : Exception
	{
		public PropertySystemException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
