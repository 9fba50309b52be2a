/*
 * Keeps SHA-256 page hashes for each PDF file name and saves them as indented JSON through
 * DataContractJsonSerializer. The render settings used are stored in the HashHead and built into
 * the hash file's name, so a saved set is only reloaded for the same settings. SetFile creates or
 * resets a file's slots before AddHashCode fills them by 1-based page number. HashHead.Dirty
 * records any change since the last load and is not serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;

namespace CSRender.UtHash
{
	/// <summary>
	/// データ全体のヘッダ
	/// </summary>
	[DataContract]
	public class HashHead
	{
		/// <summary>
		/// Not a DataMember, so it is never saved; load and loadFromString reset it to false.
		/// </summary>
		public bool	Dirty = false; 
		[DataMember( Order=0 )]
		public string	HashBaseName;		// 登録当初のＨａｓｈファイル名

		[DataMember(Order=1)]
		public string	HashFilePath;		// json保存先PDFPath

		[DataMember(Order=2)]
		public string	Dpi;

		[DataMember(Order=3)]
		public string	Box;

		[DataMember(Order=4)]
		public string	ImType;

		[DataMember(Order=5)]
		public string	JQ;

		public HashHead()
		{
			// Placeholder render info until SetRenderInfo is called with real values.
			this.SetRenderInfo("0" , "Bx" , "IMx" , "xx" );
		}

		public HashHead SetRenderInfo(string dpi , string box, string imType, string jq)
		{
			Dpi = dpi;
			Box = box;
			ImType = imType;
			JQ = jq;
			return this;
		}
		/// <summary>
		/// For dpi "72", box "Crop", type "JPEG" and quality "91" this gives "72_Crop_JPEG_91".
		/// </summary>
		public string GetRenderInfoStr()
		{
			return this.Dpi + "_" + this.Box + "_" + this.ImType + "_" + this.JQ;
		}
	}

	/// <summary>
	/// PDFfile毎の設定
	/// </summary>
	[DataContract]
	public class HashFile
	{
		[DataMember(Order=0)]
		public DateTime				UpdateTime;		// FileInfo.LastWriteTimeUtc

		[DataMember(Order=1)]
		public string				UpdateTimeStr;

		/// <summary>
		/// Takes a 0-based index and returns "" outside the stored list, not an exception.
		/// </summary>
		public string GetHashValue(int i)
		{
			if ( 0 > i || i >= this.PageHashCode.Count ) { return ""; }
			return this.PageHashCode[i];
		}

		[DataMember(Order=2)]
		public List<string>			PageHashCode = new List<string>();

	}

	/// <summary>
	/// 全データ
	/// </summary>
	[DataContract]
	public class HashData
	{
		[DataMember( Order=0 )]
		public HashHead		Head = new HashHead();

		/// <summary>
		/// Keyed by the PDF file name without its directory, so same-named files in different
		/// folders share one entry.
		/// </summary>
		[DataMember(Order=1)]
		public SortedDictionary<string, HashFile>	Files = new SortedDictionary<string, HashFile>();


		/// <summary>
		/// 比較元データのパス
		/// とりあえず今は描画状態をファイル名に付加しておいて。
		/// </summary>
		public static string GetHashFileName(string baseName, string dpi , string box , string imType, string jq )
		{
			// For base name "hash" and the values above, the result is
			// "hash_72_Crop_JPEG_91.json".
			var h = new HashHead();
			h.SetRenderInfo(dpi, box, imType, jq);
			return baseName + "_" + h.GetRenderInfoStr() + ".json";
		}

		public static HashData load(
			string pdfPath,
			string baseName, string dpi, string box, string imType, string jq			// renderInfoを指定する
			, ref string otPath)
		{
			// A ".pdf" path stores the JSON beside the PDF; a directory path stores it inside that
			// directory; any other path leaves it empty, so nothing loads. File.GetAttributes
			// throws for a path that does not exist.
			string	jsonDir = 
				Path.GetExtension(pdfPath).ToLower() == ".pdf" ? 
					Directory.GetParent(Path.GetFullPath(pdfPath)).ToString() : 
					(
						File.GetAttributes(pdfPath).HasFlag(FileAttributes.Directory) ? 
							pdfPath : ""
					);

			//and renderInfoStr
			string fileName = GetHashFileName(baseName, dpi, box, imType, jq);
			string hashPath = jsonDir == "" ? "" : Path.Combine(jsonDir, fileName);

			// The resolved hash path is handed back only when the caller passes a non-null otPath.
			if (otPath != null)
			{
				otPath = hashPath;
			}
			return load(hashPath);
		}


		/// <summary>
		/// 比較元データのロード　
		/// </summary>
		public static HashData load(string hashPath)
		{
			// A missing file, including an empty path, gives null rather than an empty HashData.
			if (!File.Exists(hashPath))
			{
				// no hash file
				CSRender.RenderPDF.echo(new object[] { "not find load hash data file" });
				return null;
			}
			var js = new DataContractJsonSerializer(typeof(HashData));
			// FileShare.ReadWrite lets the file load while another handle has it open for writing.
			using (var file = new FileStream(hashPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var	hData = (HashData)js.ReadObject(file);

				hData.Head.Dirty = false;

				return hData;
			}
		}

		/// <summary>
		/// 文字列からHashをロードする
		/// </summary>
		public static HashData loadFromString(string s)
		{
			var js = new DataContractJsonSerializer(typeof(HashData));
			using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(s)))
			{
				var hData = (HashData)js.ReadObject(mem);

				hData.Head.Dirty = false;

				return hData;
			}
		}

		/// <summary>
		/// JSONフォーマットの文字列化（デバッグ用）
		/// </summary>
		public override string ToString()
		{
			// 画面出力用にインデント付きにする
			using (var ms = new MemoryStream())
			using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, true, true, "  "))
			{
				new DataContractJsonSerializer(typeof(HashData)).WriteObject(writer, this);
				writer.Flush();
				return Encoding.UTF8.GetString(ms.ToArray());
				
			}
		}

		/// <summary>
		/// 比較元ファイルのセーブ
		/// </summary>
		public bool save(string path)
		{
			RenderPDF.echo(new object[] { "HashData.save:" + path});

			// Both header fields are refreshed just before writing, so they always describe the
			// last save.
			this.Head.HashFilePath = Path.GetFullPath(path);
			this.Head.HashBaseName = this.Head.GetRenderInfoStr();
			try
			{
				// FileMode.Create truncates any existing file; the writer is disposed and flushed
				// after the return value is set.
				using (var file = new FileStream(path, FileMode.Create))
				using (var writer = JsonReaderWriterFactory.CreateJsonWriter(file , Encoding.UTF8 , true,true,"  " ))
				{
					var js = new DataContractJsonSerializer(typeof(HashData));

					js.WriteObject(writer, this);

					return true;
				}
			}
			catch (System.Exception x)
			{
				// Any I/O or serialization error is printed and reported as false instead of
				// thrown.
				Console.WriteLine(string.Format("error Save json anything error:{0}", x));
				return false;
			}
		}


		/// <summary>
		/// ファイル毎Hashの枠を生成する
		/// </summary>
		public bool SetFile(string pathPDF, int pageNum)
		{
			// Only the file name is used as the key, matching AddHashCode and GetHashCode.
			FileInfo fi = new FileInfo(pathPDF);
			string baseName = fi.Name;

			if (!this.Files.ContainsKey(baseName))
			{
				// 構造体の追加
				this.Head.Dirty = true;
				var h = new HashFile()
				{
					UpdateTime = fi.LastWriteTimeUtc,
					UpdateTimeStr = fi.LastWriteTime.ToString(),
					PageHashCode = new List<string>(pageNum),
				};
				// Pre-fills one "" slot per page so AddHashCode can assign by index from any
				// worker.
				for (int i = 0; i < pageNum; i++)
				{
					h.PageHashCode.Add("");
				}
				this.Files.Add(baseName, h);
			}
			else
			{
				//UpdateTimeの変化
				int	 nPage = this.Files[baseName].PageHashCode.Count;
				// Write times are compared as strings at whole-second precision; a change clears
				// every stored page hash to "".
				if (this.Files[baseName].UpdateTime.ToString() != fi.LastWriteTimeUtc.ToString())
				{
					this.Head.Dirty = true;

					this.Files[baseName].UpdateTime = fi.LastWriteTimeUtc;
					this.Files[baseName].UpdateTimeStr = fi.LastWriteTime.ToString();
					this.Files[baseName].PageHashCode = new List<string>(pageNum);
					for (int i = 0; i < pageNum; i++)
					{
						this.Files[baseName].PageHashCode.Add("");
					}
					nPage = pageNum;	// 作り直したページ数
				}
				//ページ数変化
				if (nPage != pageNum)
				{
					// A page count change without a write-time change keeps the old hashes, marks
					// the data dirty and returns false.
					Console.WriteLine(string.Format("Mismatch pageNum:setP:{0},DbP:{1}", pageNum, this.Files[baseName].PageHashCode.Count));
					this.Head.Dirty = true;
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// ハッシュ値登録
		/// </summary>
		public bool AddHashCode(string pathPDF , int pageNo , string hashCode)
		{
			FileInfo fi = new FileInfo(pathPDF);
			string baseName = fi.Name;
			// Page numbers are 1-based: page 1 goes into slot 0.
			int pageIndex = pageNo - 1;

			if (!this.Files.ContainsKey(baseName))
			{
				this.Head.Dirty = true;
				return false;
			}

			// Dirty is set only when the stored value actually changes, so rewriting equal hashes
			// leaves a loaded set unchanged.
			if ( this.Files[baseName].PageHashCode[pageIndex] != hashCode )
			{
				this.Head.Dirty = true;

				this.Files[baseName].PageHashCode[pageIndex] = hashCode;
			}
			return true;
		}

		/// <summary>
		/// pdf名の取得
		/// </summary>
		public string GetHashCode( string pathPDF ,  int pageNo)
		{
			FileInfo fi = new FileInfo(pathPDF);
			string baseName = fi.Name;
			int pageIndex = pageNo - 1;
			
			// An unknown file name, or a page past the stored list, gives "".
			if (!this.Files.ContainsKey(baseName)) { return ""; }

			var v = this.Files[baseName].PageHashCode;
			if (pageIndex >= v.Count) { return "";  }

			return v[ pageIndex ];
		}
	}
}
