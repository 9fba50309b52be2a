/*
 * Shows a standard WPF message box attached to a given owner window and returns the clicked
 * button.
 */
using System.Windows;

//名前空間
namespace CSRender
{
	//メインウィンドウを親にして表示するメッセージボックス
	public static class CustomMsgBox
	{
		public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
		{
			// Passing owner parents the box to that window rather than leaving it ownerless.
			return MessageBox.Show(owner, text, caption, button, icon);
		}
	}
}
