using System;
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Alledor;

// https://learn.microsoft.com/ja-jp/dotnet/csharp/fundamentals/exceptions/creating-and-throwing-exceptions
/// <summary>
///  Represents error.
/// </summary>
[Serializable]
public class CustomException : System.SystemException
{
	/// <summary>
	/// .ctor
	/// </summary>
	public CustomException()
	{
	}

	/// <summary>
	/// .ctor
	/// </summary>
	/// <param name="message">Message.</param>
	public CustomException(string message) : base(message)
	{
	}

	/// <summary>
	/// .ctor
	/// </summary>
	/// <param name="message">Message.</param>
	/// <param name="innerException">Inner error.</param>
	public CustomException(string message, Exception innerException) : base(message, innerException)
	{
	}

	/// <summary>
	/// .ctor
	/// </summary>
	/// <param name="info">Serialized object data.</param>
	/// <param name="context">Source and destination.</param>
	protected CustomException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
	}

	/// <summary>
	/// The task must have faulted; its AggregateException is unwrapped to the first inner error,
	/// which is shown over threadOwner, which must be a Control.
	/// </summary>
	public static void ShowException(Task task, object threadOwner)
	{
		Exception? ex = task.Exception!.InnerException; // AggregateException
		Contract.Assert(ex != null);
		Contract.Assert(threadOwner is Control);
		MessageBoxEx.Show((Control)threadOwner, ex);
	}
}
