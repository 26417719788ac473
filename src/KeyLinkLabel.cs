/*
 * Lets the mnemonic key of a label that holds exactly one link act as a click on that link.
 */
using System.Windows.Forms;

namespace Alledor
{
	#region Содержимое страницы редактора
	internal class KeyLinkLabel : LinkLabel
	{
		protected override bool ProcessMnemonic(char charCode)
		{
			if (base.ProcessMnemonic(charCode))
			{
				if (Links.Count == 1)
					OnLinkClicked(new LinkLabelLinkClickedEventArgs(Links[0]));
				return true;
			}
			return false;
		}
	}
	#endregion
}
