// スタブ: Microsoft.WindowsAPICodePack.Dialogs の代わり (本物は NuGet で配布されていない)。
// CSRender の参照ボタンが呼ぶメンバーだけを持ち、WinForms の FolderBrowserDialog で実際にフォルダを選ぶ。
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	/// <summary>
	/// ダイアログの結果
	/// </summary>
	public enum CommonFileDialogResult
	{
		Ok = 1,
		Cancel = 2,
	}

	/// <summary>
	/// フォルダ選択ダイアログ
	/// </summary>
	public class CommonOpenFileDialog
	{
		public bool IsFolderPicker { get; set; }
		public string Title { get; set; } = "";
		public string InitialDirectory { get; set; } = "";
		/// <summary>選ばれたフォルダ</summary>
		public string FileName { get; private set; } = "";

		public CommonFileDialogResult ShowDialog()
		{
			using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory })
			{
				if (dialog.ShowDialog() != DialogResult.OK)
				{
					return CommonFileDialogResult.Cancel;
				}
				FileName = dialog.SelectedPath;
				return CommonFileDialogResult.Ok;
			}
		}
	}
}
