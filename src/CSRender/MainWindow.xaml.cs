/*
 * Code-behind for the main window. It collects a target, a reference, a work folder, an optional
 * report path and comparison settings. It then either renders the target to images
 * (TIFFButtonClick) or renders both sides to TIFF and passes them to CompareTIFF for comparison
 * (CompareButtonClick). Folder and report fields are filled by folder dialogs or file drops, and
 * the page range box is filtered as it is typed and tidied when it loses focus. Settings are
 * loaded from Properties.Settings in the constructor and written back after a run gets through its
 * checks. Long steps run on the UI thread, so DoEvents is called after console messages to let the
 * window repaint.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

//名前空間
namespace CSRender
{
	//MainWindowクラスの定義
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Backing lists for the two drop-downs, filled once in the constructor and bound through
		/// ItemsSource.
		/// </summary>
		private ObservableCollection<ComboBoxSet> PagePattern = new ObservableCollection<ComboBoxSet>();
		private ObservableCollection<ComboBoxSet> FilePattern = new ObservableCollection<ComboBoxSet>();

		public MainWindow()
		{
			InitializeComponent();

			//pageSpecifyのドロップダウンリスト用データの作成
			PagePattern.Add(new ComboBoxSet { Id = 1, Item = "全ページ" });
			// The item text "指定" is what PageRange_SelectionChanged and both run handlers compare
			// against, so renaming it here means changing those checks too.
			PagePattern.Add(new ComboBoxSet { Id = 2, Item = "指定" });
			PageRange.ItemsSource = PagePattern;

			//pageSpecifyテキストボックスのフォーカスが入ったら中身を全選択にする
			this.pageBox.GotFocus += PageBox_GotFocusSelectAll;

			//fileFormatのドロップダウンリスト用データの作成
			FilePattern.Add(new ComboBoxSet { Id = 1, Item = "JPG" });
			FilePattern.Add(new ComboBoxSet { Id = 2, Item = "JPEG" });
			FilePattern.Add(new ComboBoxSet { Id = 3, Item = "PNG" });
			FilePattern.Add(new ComboBoxSet { Id = 4, Item = "TIF" });
			FilePattern.Add(new ComboBoxSet { Id = 5, Item = "TIFF" });
			FilePattern.Add(new ComboBoxSet { Id = 6, Item = "GIF" });
			FilePattern.Add(new ComboBoxSet { Id = 7, Item = "BMP" });
			FileSelect.ItemsSource = FilePattern;
			// Runs on every start and overwrites the .env file, so edits made to that file outside
			// this program do not survive a restart.
			EditEnvFile();  //PureVerifyDlg.envを作成する

			ResolutionBox.Value = Properties.Settings.Default.resolutionSetting;
			// Set after FileSelect has its items, so the saved format text can match one of the
			// entries.
			FileSelect.Text = Properties.Settings.Default.formatSetting;
			PositionBox.Value = Properties.Settings.Default.shiftPixelSetting;
			GradationBox.Value = Properties.Settings.Default.colorMarginSetting;
			SmallDiffBox.Value = Properties.Settings.Default.removePointSetting;
			VisualBox.Value = Properties.Settings.Default.shadingOffSetting;
			workBox.Text = Properties.Settings.Default.workSpaceSetting;
			targetBox.Text = Properties.Settings.Default.targetSetting;
			referenceBox.Text = Properties.Settings.Default.referenceSetting;

			//ファイルがドロップされた時のイベントを追加する
			targetBox.AddHandler(TextBox.DragOverEvent, new DragEventHandler(textBox_PreviewDragOver), true);
			// Passing true as handledEventsToo makes these handlers run even when the TextBox has
			// already marked the drag events handled during its own text drag handling.
			targetBox.AddHandler(TextBox.DropEvent, new DragEventHandler(TargetBox_Drop), true);
			referenceBox.AddHandler(TextBox.DragOverEvent, new DragEventHandler(textBox_PreviewDragOver), true);
			referenceBox.AddHandler(TextBox.DropEvent, new DragEventHandler(RefBox_Drop), true);
			workBox.AddHandler(TextBox.DragOverEvent, new DragEventHandler(textBox_PreviewDragOver), true);
			workBox.AddHandler(TextBox.DropEvent, new DragEventHandler(WorkBox_Drop), true);
			reportBox.AddHandler(TextBox.DragOverEvent, new DragEventHandler(textBox_PreviewDragOver), true);
			reportBox.AddHandler(TextBox.DropEvent, new DragEventHandler(ReportBox_Drop), true);
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			//終了ボタンが押されたら、ウィンドウを閉じて終了する
			this.Close();
		}

		#region ComboBoxの初期設定のため作成する情報を格納するクラス
		/// <summary>
		/// Row type for both drop-downs: Item is the shown text and the text the handlers compare;
		/// Id is only stored.
		/// </summary>
		public class ComboBoxSet
		{
			// ID格納用
			public int Id { get; set; }
			// アイテム格納用
			public string Item { get; set; }
		}
		#endregion

		//pageBoxが選択された時にその中身を全部選択している状態にするためのイベント
		private void PageBox_GotFocusSelectAll(object sender, RoutedEventArgs e)
		{
			TextBox item = (TextBox)sender;
			// The selection is queued on the dispatcher, so it runs after the GotFocus handling
			// has returned rather than inside it.
			Dispatcher.InvokeAsync(() => 
			{
				Task.Delay(10);
				item.SelectAll();
			});
		}

		//ドロップダウンリストを選択時に「指定」が選択された場合、pageSpecifyボックスを有効状態にする
		//それ以外が選択された場合、pageSpecifyボックスを無効状態にする
		private void PageRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBoxSet item = (ComboBoxSet)PageRange.SelectedItem;
			// SelectedItem is null while nothing is selected, and then the enabled state of the
			// box and label is left as it is.
			if (item == null)
			{
				return;
			}
			if (item.Item == "指定")
			{
				pageBox.IsEnabled = true;
				pageLabel.IsEnabled = true;
			}
			
			else
			{
				pageBox.IsEnabled = false;
				pageLabel.IsEnabled = false;
			}
		}

		//pageBoxに入力出来るのは0-9と「-」と「,」のみにする
		private void PageBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			TextBox box = (TextBox)sender;
			string input_c2 = e.Text;
			string regex_pattern = "[0-9,-]";
			Regex regex = new Regex(regex_pattern);
			// e.Text holds the typed text, normally one character, so this refuses everything but
			// digits, commas and hyphens. Paste is blocked in PageBox_PreviewExecuted, so typing
			// is the only way text passes through here.
			if (!regex.IsMatch(input_c2))
			{
				e.Handled = true;
			}
			else if (box.CaretIndex == 0 && input_c2 == "-")
			{
				// A hyphen or comma typed at the very start of the box is refused. A separator can
				// still end up first by deleting the digits before it, and PageBox_LostFocus trims
				// that case.
				e.Handled = true;
			}
			else if (box.CaretIndex == 0 && input_c2 == ",")
			{
				e.Handled = true;
			}
		}
		/// <summary>
		/// Normalizes the page list when focus leaves. A hyphen touching a comma collapses to one
		/// separator, separators at either end are cut, and leading zeros are dropped. Example:
		/// ",1-,5-" becomes ",1-5-", then "1-5-" after the comma trim, then "1-5" after the hyphen
		/// trim. ",-3" becomes ",3" and then "3".
		/// </summary>
		private void PageBox_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox box = (TextBox)sender;
			string input = box.Text;
			input = input.Replace("-,", "-");
			input = input.Replace(",-", ",");
			if (input.StartsWith(",") || input.EndsWith(","))
			{
				input = input.TrimStart(',');
				input = input.TrimEnd(',');
			}
			if (input.StartsWith("-") || input.EndsWith("-"))
			{
				input = input.TrimStart('-');
				input = input.TrimEnd('-');
			}
			// Leading zeros are stripped, and if that leaves nothing or a separator first, page 1
			// is put in front: "0" becomes "1", "0,4" becomes "1,4", and "03" becomes "3".
			if (input.StartsWith("0"))
			{
				input = input.TrimStart('0');
				if (input == "" || !char.IsDigit(input[0]))	// 0ページだけを1ページにする
				{
					input = "1" + input;
				}
			}
			box.Text = input;
		}

		//pageBoxに入力できるのは文字入力のみとする
		private void PageBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			// ペースト操作の抑止
			if (e.Command == ApplicationCommands.Paste)
			{
				// Marking the paste command handled stops it, so text reaches the box only through
				// PageBox_PreviewTextInput.
				e.Handled = true;
			}
		}
		private void PageBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Space is refused here as a key press, keeping spaces out of the page list alongside
			// the character filter.
			if (e.Key == Key.Space)
			{
				e.Handled = true;
			}
		}

		//対象、リファレンス、作業フォルダ、レポートフォルダにファイルがドロップされた時のイベント
		private void textBox_PreviewDragOver(object sender, DragEventArgs e)
		{
			// The copy effect is offered only for file drops. Handled is set either way, so the
			// TextBox's own drag handling does not replace the effect chosen here.
			if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
			{
				e.Effects = DragDropEffects.Copy;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}
		private void TargetBox_Drop(object sender, DragEventArgs e)
		{
			string[] drop_items = e.Data.GetData(DataFormats.FileDrop) as string[];
			// GetData returns null when the drop holds no file list, and then the box is left
			// unchanged. Only the first dropped path is used, whether it is a file or a folder.
			if (drop_items == null)
			{
				return;
			}
			//テキストボックスに表示
			targetBox.Text = drop_items[0];
			targetBox.Focus();
			targetBox.Select(targetBox.Text.Length, 0); //スペースキー押した場合に、パスの最後尾にカーソルが移動するようにしてあげる
		}
		private void RefBox_Drop(object sender, DragEventArgs e)
		{
			string[] drop_items = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (drop_items == null)
			{
				return;
			}
			//テキストボックスに表示
			referenceBox.Text = drop_items[0];
			referenceBox.Focus();
			referenceBox.Select(referenceBox.Text.Length, 0);
		}
		private void WorkBox_Drop(object sender, DragEventArgs e)
		{
			string[] drop_items = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (drop_items == null)
			{
				return;
			}
			//テキストボックスに表示
			workBox.Text = drop_items[0];
			workBox.Focus();
			workBox.Select(workBox.Text.Length, 0);
			// A dropped work folder gets a report subfolder at once, as in WorkButton_Click,
			// because CompareButtonClick writes its error log and default report path there.
			if (!Directory.Exists(Path.Combine(workBox.Text, "report")))
			{
				Directory.CreateDirectory(Path.Combine(workBox.Text, "report"));
			}
		}
		/// <summary>
		/// Same as the other drop handlers, except that a backslash is appended so the text ends as
		/// a folder path; checkReportPath later splits this text at its last separator.
		/// </summary>
		private void ReportBox_Drop(object sender, DragEventArgs e)
		{
			string[] drop_items = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (drop_items == null)
			{
				return;
			}
			//テキストボックスに表示
			reportBox.Text = drop_items[0] + "\\";
			reportBox.Focus();
			reportBox.Select(reportBox.Text.Length, 0);
		}

		//対象ボタンが押された時のイベント
		private void TagetButton_Click(object sender, RoutedEventArgs e)
		{
			// The four folder buttons share this dialog setup and differ only in which box they
			// fill and what they add to it. Cancelling leaves the box untouched.
			var dialog = new CommonOpenFileDialog();    //ファイルダイアログのインスタンスを生成
			dialog.IsFolderPicker = true;   //フォルダ選択専用のダイアログの表示。ファイル用の場合は false に設定
			dialog.Title = "フォルダを選択してください";
			dialog.InitialDirectory = "C:"; //初期フォルダを指定
			//ダイアログを表示 Cancelでダイアログを閉じたら何もしない
			if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
			{
				return;
			}
			targetBox.Text = dialog.FileName;   //参照ボタン押下で設定したフォルダがターゲットパスに設定される
		}

		//リファレンスボタンが押された時のイベント
		private void ReferenceButton_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new CommonOpenFileDialog();    //ファイルダイアログのインスタンスを生成
			dialog.IsFolderPicker = true;   //フォルダ選択専用のダイアログの表示。ファイル用の場合は false に設定
			dialog.Title = "フォルダを選択してください";
			dialog.InitialDirectory = "C:"; //初期フォルダを指定
			//ダイアログを表示 Cancelでダイアログを閉じたら何もしない
			if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
			{
				return;
			}
			referenceBox.Text = dialog.FileName;
		}

		//作業フォルダボタンが押された時のイベント
		private void WorkButton_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new CommonOpenFileDialog();    //ファイルダイアログのインスタンスを生成
			dialog.IsFolderPicker = true;   //フォルダ選択専用のダイアログの表示。ファイル用の場合は false に設定
			dialog.Title = "フォルダを選択してください";
			dialog.InitialDirectory = "C:"; //初期フォルダを指定
			//ダイアログを表示 Cancelでダイアログを閉じたら何もしない
			if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
			{
				return;
			}
			workBox.Text = dialog.FileName;
			// The report subfolder is created here because the compare run appends its error log
			// to work\report and places default reports there.
			if(!Directory.Exists(Path.Combine(dialog.FileName,"report")))
			{
				Directory.CreateDirectory(Path.Combine(dialog.FileName, "report"));
			}
		}

		//レポートボタンが押された時のイベント
		private void ReportButton_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new CommonOpenFileDialog();    //ファイルダイアログのインスタンスを生成
			dialog.IsFolderPicker = true;   //フォルダ選択専用のダイアログの表示。ファイル用の場合は false に設定
			dialog.Title = "フォルダを選択してください";
			dialog.InitialDirectory = "C:"; //初期フォルダを指定
			//ダイアログを表示 Cancelでダイアログを閉じたら何もしない
			if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
			{
				return;
			}
			// The trailing backslash marks the chosen path as a folder, matching ReportBox_Drop.
			reportBox.Text = dialog.FileName + "\\";
		}

		/// <summary>
		/// Writes a fresh settings file for the comparison tool under the program's own directory.
		/// Every entry is a fixed value except the two directory paths, which follow where the
		/// assembly is located.
		/// </summary>
		private void EditEnvFile()
		{
			String objDirPath = Assembly.GetExecutingAssembly().Location;
			// Keeps everything up to and including the last backslash, e.g. a location of
			// C:\App\CSRender.exe gives C:\App\.
			string baseDirectory = objDirPath.Substring(0, objDirPath.LastIndexOf("\\") + 1); //相対パスの基準ディレクトリ
			string envFileDir = Path.Combine("PureVerify.Data", "RipVerify", "setup", "PureVerifyDlg.env");
			string envFileName = Path.Combine(baseDirectory, envFileDir); //PureVerifyDlg.envファイルへのパスを作る

			string equiosDir = Path.Combine(baseDirectory, "PureVerify.Data", "EquiosCenter");
			string ripverifyDir = Path.Combine(baseDirectory, "PureVerify.Data", "RipVerify");
			string fileContent = "**EquiosCenter: \"" + equiosDir + "\"\r\n";
			fileContent += "**WorkDirRoot: \"" + ripverifyDir + "\"\r\n";
			fileContent += "**InspQuality: \"3\"\r\n";
			fileContent += "**MarkDistance: \"50\"\r\n";
			fileContent += "**ReportEncodeType: \"2\"\r\n";
			fileContent += "**WndPosLeft: \"348\"\r\n";
			fileContent += "**WndPosTop: \"125\"\r\n";
			fileContent += "**WndPosRight: \"933\"\r\n";
			fileContent += "**WndPosBottom: \"556\"\r\n";
			fileContent += "**ShowOKList: \"1\"\r\n";

			// Passing false overwrites any existing file instead of appending to it.
			StreamWriter sw = new StreamWriter(envFileName, false, Encoding.GetEncoding("Shift_JIS"));
			sw.Write(fileContent);
			sw.Close();
		}

		//Verify実行時にあるレポートパスが指定されていた場合のチェック処理
		private bool checkReportPath()
		{
			// Turns the reportBox text into an absolute .pdf path and returns whether one was
			// given; an empty box returns false and stays empty. Its writes to reportBox are what
			// CompareButtonClick later passes on and displays. Exceptions from path handling or
			// folder creation propagate to the caller, which clears the box.
			bool use_sel_report = false;
			string dir_part = "";
			string file_part = "";

			//レポートが指定されている場合
			if (reportBox.Text != "")
			{
				//単体のファイル名の場合（ディレクトリは未指定）
				if (reportBox.Text.Split(Path.DirectorySeparatorChar).Length - 1 == 0)
				{
					//ファイル名更正
					reportBox.Text = NameCalibration(reportBox.Text);
					//レポート出力先を作業フォルダ＋レポートフォルダにする
					reportBox.Text = Path.Combine(workBox.Text, "report", reportBox.Text);
				}
				//レポートのファイルパス
				dir_part = reportBox.Text.Substring(0, reportBox.Text.LastIndexOf(Path.DirectorySeparatorChar));
				// Example: a bare name such as "my:rep" has no separator, so it is cleaned to
				// "myrep" and placed under work\report. It then splits into dir_part work\report
				// and file_part "\myrep". file_part keeps its leading separator, so the two are
				// later joined by plain concatenation into ...\report\myrep.pdf.
				file_part = reportBox.Text.Substring(reportBox.Text.LastIndexOf(Path.DirectorySeparatorChar));
				//相対パスなら作業フォルダ＋レポートフォルダとして絶対パスへ
				if (!Path.IsPathRooted(dir_part))
				{
					// A relative folder such as sub\name is resolved under work\report, not under
					// the process's current directory.
					dir_part = Path.Combine(workBox.Text, "report", dir_part);
				}
				//ディレクトリが存在しない場合は、ディレクトリを作る
				if (!Directory.Exists(dir_part))
				{
					// CreateDirectory makes every missing level of the folder before the report is
					// written.
					Directory.CreateDirectory(dir_part);
				}
				//表記揺れ（バックスラッシュ、相対パス）になるのを防ぐ
				dir_part = Path.GetFullPath(dir_part);
				//ファイル名に使えない文字が入っていたら消す
				file_part = NameCalibration(file_part);
				//ファイル形式がPDFでなかったら、PDFにする
				if (file_part.Length < 4 || file_part.Substring(file_part.Length - 4) != ".pdf")
				{
					// A name shorter than four characters always gets the extension, and the
					// comparison with ".pdf" is case-sensitive.
					file_part = file_part + ".pdf";
				}
				reportBox.Text = dir_part + file_part;
				use_sel_report = true;
			}

			return use_sel_report;
		}

		//ファイル名に使えない文字が入っていたら消す
		private string NameCalibration(string inFileName)
		{
			string[] illegalChars = { "/", ":", "*", "?", "<", ">", "|" };
			// The same seven characters appear as strings for Replace and as chars for the
			// IndexOfAny test, so the two lists have to be kept in step. Backslash is not among
			// them, so path separators survive.
			char[] Chars = { '/', ':', '*', '?', '<', '>', '|' };
			if (inFileName.IndexOfAny(Chars) >= 0)
			{
				foreach (string s in illegalChars)
				{
					inFileName = inFileName.Replace(s, string.Empty);
				}
				// The notice is added only when something was removed, and DoEvents makes it
				// visible at once.
				ResultConsole.Text += "　検版レポート名に使用できない文字が含まれていたため、自動修正しました。";
				ResultConsole.Text += "\r\n\r\n";
				DoEvents();
			}
			return inFileName;
		}

		//検版ボタン押下時のイベント
		private void CompareButtonClick(object sender, RoutedEventArgs e)
		{
			//対象がファイルともフォルダとも存在しない場合はエラーを表示して終了する
			if (!Directory.Exists(targetBox.Text) && !File.Exists(targetBox.Text))
			{
				// Each of the three path checks shows a message, notes the stop in the console,
				// clears the saved setting for the bad path and returns before anything is
				// rendered.
				CustomMsgBox.Show(mainWindow,
				"指定されたファイルあるいはフォルダが存在しません。\nもう一度設定してください。",
				"The specified file or folder does not exist",
				MessageBoxButton.OK,
				MessageBoxImage.Asterisk);
				ResultConsole.Text += "　指定された対象ファイルあるいはフォルダを発見できませんでした\r\n";
				ResultConsole.Text += "<TIFF変換中止>\r\n";
				Properties.Settings.Default.targetSetting = "";
				Properties.Settings.Default.Save();
				return;
			}
			//リファレンスがファイルともフォルダとも存在しない場合はエラーを表示して終了する
			if (!Directory.Exists(referenceBox.Text) && !File.Exists(referenceBox.Text))
			{
				CustomMsgBox.Show(mainWindow,
				"指定されたリファレンスファイルあるいはフォルダが存在しません。\nもう一度設定してください。",
				"The specified reference file or folder does not exist",
				MessageBoxButton.OK,
				MessageBoxImage.Asterisk);
				ResultConsole.Text += "　指定されたリファレンスファイルあるいはフォルダを発見できませんでした\r\n";
				ResultConsole.Text += "<TIFF変換中止>\r\n";
				Properties.Settings.Default.referenceSetting = "";
				Properties.Settings.Default.Save();
				return;
			}
			//指定された作業フォルダが存在しない場合はエラーを表示して終了する
			if (!Directory.Exists(workBox.Text) && !File.Exists(workBox.Text))
			{
				CustomMsgBox.Show(mainWindow,
				"指定された作業フォルダが存在しません。\nもう一度設定してください。",
				"The work space folder does not exist",
				MessageBoxButton.OK,
				MessageBoxImage.Asterisk);
				ResultConsole.Text += "　指定された作業フォルダを発見できませんでした\r\n";
				ResultConsole.Text += "<TIFF変換中止>\r\n";
				// Only the work folder box is cleared on screen; the target and reference boxes
				// keep their text even though their saved settings are emptied.
				workBox.Text = "";
				Properties.Settings.Default.workSpaceSetting = "";
				Properties.Settings.Default.Save();
				return;
			}

			//ログ出力先を作る
			string ErrLogFileDir = Path.Combine(workBox.Text, "report");

			//指定されたレポートへのパスを確認する
			bool use_sel_report = false;
			// The run continues with the report path check, then renders the target and the
			// reference to TIFF, compares them, shows the log, looks up the report name, moves the
			// report and saves the settings. A failure in rendering or comparison returns early,
			// while failures in the later steps are logged and the run goes on.
			try
			{
				use_sel_report = checkReportPath();
			}
			catch (Exception ex)
			{
				// On failure the report box is cleared, so the run continues with use_sel_report
				// false and the report name later comes from CompareTIFF.getReportName. Errors go
				// to CSRender.log under work\report, which each catch below also appends to.
				CustomMsgBox.Show(mainWindow,
				ex.Message + "\r\nレポート名を初期化しました。",
				"例外が発生しました",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
				DateTime dt = DateTime.Now;
				string logMsg = "[" + dt + "]" + Environment.NewLine;
				logMsg += "例外の生じた処理：レポート名の確認" + Environment.NewLine;
				logMsg += ex.Message + "\n" + ex.StackTrace + Environment.NewLine;
				File.AppendAllText(Path.Combine(ErrLogFileDir, "CSRender.log"), logMsg);
				reportBox.Text = "";
			}
			//PositionBox, GradationBox, SmallDiffBox, VisualBoxで設定した値を取得する
			string iX = PositionBox.Text;
			// These values are read as the controls' text, not their Value, and are passed as
			// strings to CompareTIFF.runPureVerify.
			string cR = GradationBox.Text;
			string dW = SmallDiffBox.Text;
			string sD = VisualBox.Text;

			//pageRange と pageSpecifyで選択した値を取得する
			bool split_mode = false;
			string setpage = "";
			// Only the "指定" choice sends the page list; for all pages split_mode stays false and
			// setpage stays empty.
			if (PageRange.Text == "指定")
			{
				split_mode = true;
				setpage = pageBox.Text;
			}

			//ターゲット側のtifを作る
			ResultConsole.Text += "<TIFF変換開始>\r\n";
			ResultConsole.Text += "　対象ファイルをTIFF画像に変換中\r\n";
			DoEvents();
			string compDirTarget = Path.Combine(workBox.Text, "work", "targetTIFF");
			if (Directory.Exists(compDirTarget))
			{
				// The folder is wiped first so that pages from an earlier run are not compared
				// with the new ones.
				Directory.Delete(compDirTarget, true);
			}
			Directory.CreateDirectory(compDirTarget);
			try
			{
				// Always renders as TIFF regardless of the format drop-down, which only
				// TIFFButtonClick uses.
				OutputTIFF.runCSRender(ResolutionBox.Text, "TIFF", split_mode, setpage, targetBox.Text, compDirTarget);
			}
			catch (Exception ex)
			{
				CustomMsgBox.Show(mainWindow,
				ex.Message,
				"例外が発生しました",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
				DateTime dt = DateTime.Now;
				string logMsg = "[" + dt + "]" + Environment.NewLine;
				logMsg += "例外の生じた処理：対象PDFのTIFF画像生成" + Environment.NewLine;
				logMsg += ex.Message + "\n" + ex.StackTrace + Environment.NewLine;
				File.AppendAllText(Path.Combine(ErrLogFileDir, "CSRender.log"), logMsg);
				return;
			}

			//リファレンス側のtifを作る
			ResultConsole.Text += "　リファレンスファイルをTIFF画像に変換中\r\n";
			DoEvents();
			string compDirRef = Path.Combine(workBox.Text, "work", "referenceTIFF");
			if (Directory.Exists(compDirRef))
			{
				Directory.Delete(compDirRef, true);
			}
			Directory.CreateDirectory(compDirRef);
			try
			{
				OutputTIFF.runCSRender(ResolutionBox.Text, "TIFF", split_mode, setpage, referenceBox.Text, compDirRef);
			}
			catch (Exception ex)
			{
				CustomMsgBox.Show(mainWindow,
				ex.Message,
				"例外が発生しました",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
				DateTime dt = DateTime.Now;
				string logMsg = "[" + dt + "]" + Environment.NewLine;
				logMsg += "例外の生じた処理：リファレンスPDFのTIFF画像生成" + Environment.NewLine;
				logMsg += ex.Message + "\n" + ex.StackTrace + Environment.NewLine;
				File.AppendAllText(Path.Combine(ErrLogFileDir, "CSRender.log"), logMsg);
				return;
			}
			ResultConsole.Text += "<TIFF変換完了>\r\n\r\n";
			DoEvents();
			//PureVerifyに渡して検版する
			string targetLogDir = "";
			try
			{
				// The returned directory is where the comparison log lives; outputLog reads its
				// report subfolder, and getReportName and moveReport also take it.
				targetLogDir = CompareTIFF.runPureVerify(compDirTarget, compDirRef, workBox.Text, iX, cR, dW, sD, use_sel_report, reportBox.Text);
			}
			catch (Exception ex)
			{
				CustomMsgBox.Show(mainWindow,
				ex.Message,
				"例外が発生しました",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
				DateTime dt = DateTime.Now;
				string logMsg = "[" + dt + "]" + Environment.NewLine;
				logMsg += "例外の生じた処理：検版処理" + Environment.NewLine;
				logMsg += ex.Message + "\n" + ex.StackTrace + Environment.NewLine;
				File.AppendAllText(Path.Combine(ErrLogFileDir, "CSRender.log"), logMsg);
				return;
			}

			//検版ログの出力
			try
			{
				// A failure here is only logged; the run still goes on to find the report name.
				outputLog(Path.Combine(targetLogDir, "report"));
			}
			catch(Exception ex)
			{
				CustomMsgBox.Show(mainWindow,
				ex.Message,
				"例外が発生しました",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
				DateTime dt = DateTime.Now;
				string logMsg = "[" + dt + "]" + Environment.NewLine;
				logMsg += "例外の生じた処理：検版ログの出力" + Environment.NewLine;
				logMsg += ex.Message + "\n" + ex.StackTrace + Environment.NewLine;
				File.AppendAllText(Path.Combine(ErrLogFileDir, "CSRender.log"), logMsg);
			}

			//レポート名を取得する
			String repname = "";
			try
			{
				// A report path given by the user, already made absolute by checkReportPath, takes
				// precedence; otherwise the name comes from CompareTIFF.
				if (reportBox.Text != "")
				{
					repname = reportBox.Text;
				}
				else
				{
					repname = CompareTIFF.getReportName(targetLogDir);
				}
			}
			catch (Exception ex)
			{
				CustomMsgBox.Show(mainWindow,
				ex.Message,
				"例外が発生しました",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
				DateTime dt = DateTime.Now;
				string logMsg = "[" + dt + "]" + Environment.NewLine;
				logMsg += "例外の生じた処理：レポート名の取得" + Environment.NewLine;
				logMsg += ex.Message + "\n" + ex.StackTrace + Environment.NewLine;
				File.AppendAllText(Path.Combine(ErrLogFileDir, "CSRender.log"), logMsg);
			}

			//作業（出力）フォルダ直下にある検版ログ*.logを/reportにある同名ファイルに上書き移動する
			CompareTIFF.moveReport(workBox.Text, targetLogDir);

			//レポートのパスを表示
			ResultConsole.Text += "　検版レポートのパス：";
			// Path.Combine returns repname unchanged when it is already rooted, so an absolute
			// report path is shown as is, while a bare name from getReportName is shown under
			// work\report.
			ResultConsole.Text += Path.Combine(workBox.Text, "report", repname);
			ResultConsole.Text += "\r\n";

			if (reportBox.Text == "")
			{
				// With the default path written into the box, the next run treats it as a report
				// path the user chose.
				reportBox.Text = Path.Combine(workBox.Text, "report", repname);
			}

			//設定値を保存する
			Properties.Settings.Default.resolutionSetting = ResolutionBox.Value;
			Properties.Settings.Default.formatSetting = FileSelect.Text;
			Properties.Settings.Default.shiftPixelSetting = PositionBox.Value;
			Properties.Settings.Default.colorMarginSetting = GradationBox.Value;
			Properties.Settings.Default.removePointSetting = SmallDiffBox.Value;
			Properties.Settings.Default.shadingOffSetting = VisualBox.Value;
			Properties.Settings.Default.workSpaceSetting = workBox.Text;
			Properties.Settings.Default.targetSetting = targetBox.Text;
			Properties.Settings.Default.referenceSetting = referenceBox.Text;
			Properties.Settings.Default.Save();
		}

		//検版中、Verifyのログを出力する
		private void outputLog(string workDir)
		{
			// Opens the first .log file directly in workDir and reads it as Shift-JIS. If no such
			// file exists, indexing the empty array throws, and CompareButtonClick catches and
			// logs that.
			using (StreamReader sr2 = new StreamReader(Directory.GetFiles(workDir, "*.log", System.IO.SearchOption.TopDirectoryOnly)[0], System.Text.Encoding.GetEncoding("Shift-JIS")))
			{
				//workdirにあるlogファイルを(文字化けしないように)Shift-JISで読み込んでおく
				string strLine2 = "";
				int count = 0;
				while (sr2.EndOfStream == false)
				{
					strLine2 = sr2.ReadLine();
					count++;
					// The 14th, 19th and 36th to 39th lines are cut to their first 66 characters
					// before display.
					switch (count)
					{
						case 14:
							strLine2 = strLine2.Substring(0, 66);
							break;
						case 19:
							strLine2 = strLine2.Substring(0, 66);
							break;
						case 36:
							strLine2 = strLine2.Substring(0, 66);
							break;
						case 37:
							strLine2 = strLine2.Substring(0, 66);
							break;
						case 38:
							strLine2 = strLine2.Substring(0, 66);
							break;
						case 39:
							strLine2 = strLine2.Substring(0, 66);
							break;
						default:
							break;
					}
					//1行目から13行目は読み飛ばす
					if (count > 13 && count < 40)
					{
						// Only the 14th through 39th lines, 26 in all, reach the console; the rest
						// are read and dropped. Each shown line scrolls the console and pumps the
						// dispatcher, so it appears as it is read.
						ResultConsole.Text += strLine2 + "\r\n";
						ResultConsole.ScrollToEnd();
						DoEvents();
					}
				}
			}
		}

		/// <summary>
		/// Renders the target into the work folder in the format chosen in FileSelect, and the text
		/// runCSRender returns is shown as the log. Unlike the compare run, an empty work folder is
		/// allowed here. Only resolution, format, work folder and target are saved afterwards.
		/// </summary>
		private void TIFFButtonClick(object sender, RoutedEventArgs e)
		{

			ResultConsole.Text += "<変換開始>\r\n";
			ResultConsole.Text += "　PDFを" + FileSelect.Text + "に変換します\r\n";
			ResultConsole.Text += "\r\n";
			DoEvents();

			bool split_mode = false;
			String setpage = "";
			if (PageRange.Text == "指定")
			{
				split_mode = true;
				setpage = pageBox.Text;
			}

			//指定ファイルあるいはフォルダが存在しない場合はエラーを表示して終了する
			if (!Directory.Exists(targetBox.Text) && !File.Exists(targetBox.Text))
			{
				CustomMsgBox.Show(mainWindow,
				"指定されたファイルあるいはフォルダが存在しません。\nもう一度TIFF出力する対象を設定してください。",
				"The specified file or folder does not exist",
				MessageBoxButton.OK,
				MessageBoxImage.Asterisk);
				ResultConsole.Text += "　指定された対象ファイルあるいはフォルダを発見できませんでした\r\n";
				ResultConsole.Text += "<変換中止>\r\n";
				Properties.Settings.Default.targetSetting = "";
				Properties.Settings.Default.Save();
				return;
			}
			//作業フォルダが指定されていて、そのフォルダが存在しない場合はエラーを表示して終了する
			if (workBox.Text != "" && !Directory.Exists(workBox.Text) && !File.Exists(workBox.Text))
			{
				CustomMsgBox.Show(mainWindow,
				"指定された作業フォルダが存在しません。\nもう一度設定してください。",
				"The specified reference file or folder does not exist",
				MessageBoxButton.OK,
				MessageBoxImage.Asterisk);
				ResultConsole.Text += "　指定された作業フォルダを発見できませんでした\r\n";
				ResultConsole.Text += "<変換中止>\r\n";
				workBox.Text = "";
				Properties.Settings.Default.workSpaceSetting = "";
				Properties.Settings.Default.Save();
				return;
			}

			//ログ
			string res = OutputTIFF.runCSRender(ResolutionBox.Text, FileSelect.Text, split_mode, setpage, targetBox.Text, workBox.Text);
			ResultConsole.Text += res;
			ResultConsole.Text += "\r\n<変換終了>\r\n";
			ResultConsole.ScrollToEnd();

			//設定値を保存する
			Properties.Settings.Default.resolutionSetting = ResolutionBox.Value;
			Properties.Settings.Default.formatSetting = FileSelect.Text;
			Properties.Settings.Default.workSpaceSetting = workBox.Text;
			Properties.Settings.Default.targetSetting = targetBox.Text;
			Properties.Settings.Default.Save();
		}


		//DoEvents代わり
		private void DoEvents()
		{
			// Pushes a nested dispatcher frame and queues ExitFrames at Background priority, which
			// is lower than rendering and input. The frame keeps processing queued work, including
			// repaints of ResultConsole, until the dispatcher reaches that callback and ends the
			// frame. This lets console text show while a long run holds the UI thread.
			DispatcherFrame f = new DispatcherFrame();
			DispatcherOperationCallback g = new DispatcherOperationCallback(ExitFrames);
			Dispatcher.CurrentDispatcher.BeginInvoke(
			DispatcherPriority.Background,
			g, f);
			Dispatcher.PushFrame(f);
		}
		/// <summary>
		/// Setting Continue to false on the frame passed from DoEvents makes its PushFrame call
		/// return; null is returned because the callback has no result.
		/// </summary>
		private object ExitFrames(object obj)
		{
			((DispatcherFrame)obj).Continue = false;
			return null;
		}

	}
}
