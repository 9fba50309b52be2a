/*
 * Renders the pages of a PDF to raster images with PdfiumViewer and System.Drawing, and can hash
 * or compare them. RenderPdfDoc picks pages with makePageRange, renders them in parallel through
 * RenderPage and can record SHA-256 page hashes in a HashData. RenderPdfDocCompare hashes each
 * page of a target and a reference PDF, or takes the hashes from HashData loaded earlier. It saves
 * a tgt/ref image pair for each differing page and prints and appends a page-ordered result list.
 * Every bitmap goes through RenderRgbBitMap, which forces 24bpp RGB, so equal pixels give equal
 * BMP bytes and equal hashes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using System.Runtime.Serialization;
using System.Security.Cryptography;


using PdfiumViewer;

using CSRender.UtImage;
using System.Threading;
using CSRender.UtHash;

namespace CSRender
{
	/// <summary>
	/// </summary>
	public static class RenderPDF
	{
		/// <summary>
		/// One process-wide switch read by every echo call, including calls from parallel page
		/// workers and from HashData.
		/// </summary>
		public static bool	bEcho = false;

		public static void		setEcho(bool b)
		{
			bEcho = b;
		}
		/// <summary>
		/// Joins the ToString of each argument with no separator, so every argument must be
		/// non-null; prints nothing while bEcho is false.
		/// </summary>
		public static void		echo(params object[] args)
		{
			if (!bEcho) { return; }

			string	s = "";
			foreach(var i in args)
			{
				s += i.ToString();
			}
			Console.WriteLine(s);
		}
		/// <summary>
		/// レンダ条件パラメータ
		/// </summary>
		[DataContract]
		public class RenderConditionParams
		{
			/// <summary>
			/// Used for both the horizontal and vertical render DPI and stamped as the saved image
			/// resolution.
			/// </summary>
			[DataMember(Order = 0)]
			public double Dpi = 72;
			[DataMember(Order = 1)]
			public string BoxType = "Crop";
			/// <summary>
			/// Passed to Enc, which maps "JPEG"/"JPG" to the jpeg encoder, and also lowercased as
			/// the file extension, so the default gives "name.pdf.3.jpeg".
			/// </summary>
			[DataMember(Order = 2)]
			public string ImageType = "JPEG";
			[DataMember(Order = 3)]
			public int JpegQ = 91;
		}

		/// <summary>
		/// PDFを画像に変換する
		/// </summary>
		public static int RenderPdfDoc(
			string pdfPath, 
			string inDir = "" , 
			RenderConditionParams pm = null ,
			string inPageRange="1-*" , 
			string inMode = "pageBitMap" , 
			bool bSaveImage = true , 
			bool bHash = false , 
			HashData inHashData = null, 
			bool bPDFium = false, 
			int nPageThreadNum = 4 
		)
		{
			// A null pm falls back to 72 DPI JPEG at quality 91.
			if (pm == null) { pm = new RenderConditionParams(); }
			string otDir = inDir;


			// input file name
			string otBaseName = Path.GetFileName(pdfPath);
			string otExtention = pm.ImageType.ToLower();

			if (bSaveImage)
			{
				// With an empty inDir, images go to an "IMG" folder beside the PDF, created if it
				// is missing.
				if (otDir == "")
				{
					string inPdfDir = Directory.GetParent(pdfPath).FullName;
					otDir = Path.Combine(inPdfDir, "IMG");
				}
				if (!Directory.Exists(otDir))
				{
					Directory.CreateDirectory(otDir);
				}

				echo(new object[] { "ouptput dir=", otDir });
			}
			int totalPage = 0;

			using (var docG = PdfiumViewer.PdfDocument.Load(pdfPath))
			{

				// Original Pdfium
				totalPage = docG.PageCount;

				inMode = "pageBitMap";

				// Page numbers here are 1-based and ascending with no duplicates; out-of-range
				// numbers were already dropped.
				uint[] pageRangeArray = makePageRange(inPageRange, (uint)totalPage);

				// for debug
				if (inHashData != null)
				{
					echo(new object[] { "Create Hash" });
					// Registers the file before any page hash is added, because AddHashCode
					// returns false for a file that has no entry.
					inHashData.SetFile(pdfPath, totalPage);
				}
				echo(new object[] {string.Format("Page.ParallelOptions:Thread={0},Pages={1}",nPageThreadNum,pageRangeArray.Length) });
				
				var pOptions = new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism = nPageThreadNum };

				// All workers share the one open document docG; nPageThreadNum caps how many pages
				// render at once.
				Parallel.ForEach( pageRangeArray, pOptions, (i) =>
				{
					string hashCode = "";
					// The page number i is 1-based in the file name but is passed as the 0-based
					// index i - 1, e.g. page 3 of "a.pdf" becomes index 2 saved as "a.pdf.3.jpeg".
					RenderPage(docG, (int)i - 1, Path.Combine(otDir, string.Format("{0}.{1}.{2}", otBaseName, i, otExtention)), ref hashCode, pm, bSaveImage, bHash);
					if (inHashData != null)
					{
						// Workers write into the shared Files dictionary and page lists, so each
						// AddHashCode runs under a lock on the HashData.
						lock (inHashData)
						{
							inHashData.AddHashCode(pdfPath, (int)i , hashCode);
						}
					}
				});
				echo(new object[] { "End Para" });
				
				docG.Dispose();
			}
			// Returns the document's page count, not the number of pages rendered.
			return totalPage;
		}

		/// <summary>
		/// RGBのBMPデータを返す
		/// </summary>
		static public System.Drawing.Bitmap RenderRgbBitMap(PdfiumViewer.PdfDocument docG , int index, double dpiX , double dpiY , PdfRenderFlags flg)
		{
			System.Drawing.Bitmap bmpG = (docG.Render(index, (float)dpiX, (float)dpiY,  flg)) as System.Drawing.Bitmap;

			// A bitmap already 24bpp is returned as is; otherwise a converted clone replaces it
			// and the original is disposed. Either way the caller owns the result.
			if (bmpG.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
			{
				return bmpG;
			}
			var rect = new RectangleF(0f, 0f, bmpG.Size.Width, bmpG.Size.Height);
			var fmt = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
			var bmpRgb = bmpG.Clone(rect, fmt);
			bmpG.Dispose();
			return bmpRgb;
		}

		/// <summary>
		/// ページ画像を生成し保存する
		/// </summary>
		public static int RenderPage(PdfiumViewer.PdfDocument docG, int index,string otPath, ref string otHashCode, RenderConditionParams pm = null , bool bSaveImage = true , bool bHash = false )
		{
			bool	bDump = Check.bDump;
			bool	bThDump = Check.bThDump;
			if (pm == null) { pm = new RenderConditionParams(); }

			using (MemoryStream mem = new MemoryStream())
			{

				PdfRenderFlags	flags = PdfRenderFlags.CorrectFromDpi | PdfRenderFlags.ForPrinting;
				
				using (System.Drawing.Bitmap b = RenderRgbBitMap(docG, index, pm.Dpi, pm.Dpi, flags))
				{
					// メモリストリームにいったんＢＭＰで保存しておいて、ハッシュ計算を行う
					b.Save(mem, System.Drawing.Imaging.ImageFormat.Bmp);
					// The BMP written to mem is both the hashed data and the source of the bitmap
					// that gets encoded.
					mem.Flush();
					b.Dispose();
				}
				
				// GDI+ needs the source stream to stay open while a Bitmap built from it is alive,
				// so img is disposed before mem.
				Bitmap img = new Bitmap(mem);
				if (bDump)
				{
					echo(new object[] { string.Format("bmp=w:{0},h:{1}", img.Size.Width, img.Size.Height) });
				}
				// 長さ64文字のhex文字列を返す
				if (bHash)
				{
					// GetHashValue rewinds mem itself, so the hash covers the whole BMP even
					// though mem is at its end after Save.
					otHashCode = GetHashValue(mem);
				}

				// スレッドＩＤ取得
				int thid = Thread.CurrentThread.ManagedThreadId;

				// In hash-only mode no encoder runs and no file is written; otHashCode holds the
				// hash, or "" when bHash is false.
				if(!bSaveImage)
				{
					if (bThDump)
					{
						echo(new object[] { string.Format("ot[th{0},{1}/{2}]=,{3},hash:{4}", thid , index + 1, docG.PageCount, Path.GetFileName(otPath)  , otHashCode) });
					}
					img.Dispose();
					return 0;
				}

				// The quality setting is given to the encoder whatever the image type.
				UtImage.Enc enc = new Enc(pm.ImageType) { JpegQuality = pm.JpegQ };
				img.SetResolution((float)pm.Dpi, (float)pm.Dpi);
				

				// ちょっと無理やり感のマルチタスク時ダンプ
				if (bThDump)
				{
					echo(new object[] { string.Format("ot[th{0},{1}/{2}]={3}({4})", thid, index + 1, docG.PageCount, Path.GetFileName(otPath),Directory.GetParent(otPath)) });
				}

				enc.SaveImage(img, otPath);

				img.Dispose();

				mem.Dispose();
			}
			return 0;
		}

		/// <summary>
		/// Compares two PDFs page by page through SHA-256 hashes of their 24bpp BMP renders and
		/// returns the number of differing pages, or -1 when inDir is empty. Each page hash comes
		/// from the matching HashData entry, looked up by file name, when one exists; otherwise the
		/// page is rendered.
		/// </summary>
		public static int RenderPdfDocCompare(
			string pdfPath,
			string refPdfPath,
			string resultDataPath,
			string inDir = "" , 
			RenderConditionParams pm = null ,
			string inPageRange="1-*" , 
			string inMode = "pageBitMap" , 
			bool bHash = false , 
			HashData inHashDataTgt = null,
			HashData inHashDataRef = null,
			bool bPDFium = false, 
			int nPageThreadNum = 4 
		)
		{
			bool	bDump = Check.bDump;
			bool	bThDump = Check.bThDump;
			if (bDump)
			{
				echo(new object[] { "RenderPdfDocCompare & diff Image! & non Para" });
			}

			if (pm == null) { pm = new RenderPDF.RenderConditionParams(); }

			string otDir = inDir;
			string otBaseName = Path.GetFileName(pdfPath);
			string otExtention = pm.ImageType.ToLower();

			// Unlike RenderPdfDoc, there is no default folder here, since difference images always
			// need a place to go.
			if (otDir == "")
			{
				Console.WriteLine("Error:No output dir");

				return -1;
			}
			if (!Directory.Exists(otDir))
			{
				Directory.CreateDirectory(otDir);
			}

			// Pdfium
			PdfiumViewer.PdfDocument docG = PdfDocument.Load(pdfPath);		// 描画対象
			PdfiumViewer.PdfDocument docGRef = PdfDocument.Load(refPdfPath);		// 比較相手
			int totalPage = docG.PageCount;
			int refTotalPage = docGRef.PageCount;
			// 対象ページ配列
			uint[] pageRangeArray = makePageRange(inPageRange, (uint)totalPage);

			int nRetAll = 0;
			// ファイルハッシュデータがあれば取得
			HashFile tgtHf = null;
			// A HashData with no entry for this file name counts as absent, and the pages are then
			// rendered.
			if (inHashDataTgt != null)
			{
				String bsTgt = Path.GetFileName(pdfPath);
				if (inHashDataTgt.Files.ContainsKey(bsTgt))
				{
					tgtHf = inHashDataTgt.Files[bsTgt];
				}
			}
			HashFile refHf = null;
			if (inHashDataRef != null)
			{
				String bsRef = Path.GetFileName(refPdfPath);
				if (inHashDataRef.Files.ContainsKey(bsRef))
				{
					refHf = inHashDataRef.Files[bsRef];
				}
			}
			Console.WriteLine(string.Format("UsingHashFile:tgt({0}),ref({1})", (tgtHf == null) ? 0 : 1, (refHf == null) ? 0 : 1));


			// @pageno,没,并び替えのため
			SortedDictionary<int, string> fcResultMsg = new SortedDictionary<int, string>();

			// Workers finish in any order; fcResultMsg is a SortedDictionary keyed by page, so the
			// printed and saved results come out in page order.
			var pOptions = new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism = nPageThreadNum };
			Parallel.ForEach(pageRangeArray, pOptions, (i) =>
			{
				// tgtHF と refHF のどちらか和ある場合は処理を取得する。
				MemoryStream bmpCacheTgt = null;
				MemoryStream bmpCacheRef = null;

				string hashTgt = "";
				string hashRef = "";

				// Pages read from a HashFile are not rendered unless they turn out to differ.
				if (tgtHf == null)
				{
					// Tgtの描画・保存
					bmpCacheTgt = RenderPageStream(docG, (int)i - 1, pm);
					hashTgt = GetHashValue(bmpCacheTgt);
				}
				else
				{
					lock (inHashDataTgt)
					{
						hashTgt = tgtHf.GetHashValue((int)i - 1);
					}
				}

				// A target page past the reference's last page keeps hashRef as "", so any
				// non-empty target hash counts as a difference.
				if ((int)i > refTotalPage)
				{
					// 比較相手にないページ（hashRefは空のまま不一致）
				}
				else if (refHf == null)
				{
					// Refの描画・保存
					bmpCacheRef = RenderPageStream(docGRef, (int)i - 1, pm);
					hashRef = GetHashValue(bmpCacheRef);
				}
				else
				{
					lock (inHashDataRef)
					{
						hashRef = refHf.GetHashValue((int)i - 1);
					}
				}


				#region "Compare"

				string fcs = DateTime.Now.ToString();

				// Hashes are compared as hex strings; any change in the rendered pixels or size
				// gives a different digest.
				if (hashTgt != hashRef)
				{
					// Interlocked keeps the shared counter right across parallel workers.
					Interlocked.Increment(ref nRetAll);

					//被りのある時は順番が狂っている可能性が否めない。
					echo(new object[] { string.Format("{0}:NotMatch:{1},tgt[{2}],ref[{3}]", i, i, hashTgt, hashRef) });

					lock (fcResultMsg)
					{
						// Add throws on a duplicate key; each page number occurs only once, since
						// makePageRange removes duplicates.
						fcResultMsg.Add((int)i, string.Format("{0}:[@Difference]:{1}.{2}", fcs ,Path.GetFileName(pdfPath) , i));
					}

					// save diff image
					echo(new object[] { "***** save diff image" });
					// Rendered here only when the target hash came from the HashFile.
					if (bmpCacheTgt == null)
					{
						bmpCacheTgt = RenderPageStream(docG, (int)i - 1, pm);
					}
					
					// Saved as "<pdfname>.<page>.tgt.<ext>" and, for the reference,
					// "<pdfname>.<page>.ref.<ext>", both named after the target PDF.
					string otPath = Path.Combine(otDir, string.Format("{0}.{1}.tgt.{2}", otBaseName, i, otExtention));
					using (var bitmapTgt = new Bitmap(bmpCacheTgt))
					{
						UtImage.Enc enc = new Enc(pm.ImageType);
						enc.JpegQuality = pm.JpegQ;
						bitmapTgt.SetResolution((float)pm.Dpi, (float)pm.Dpi);
						enc.SaveImage(bitmapTgt, otPath);
						bitmapTgt.Dispose();
					}


					// 比較相手にないページはTgtの画像のみ
					if ((int)i <= refTotalPage)
					{
						if (bmpCacheRef == null)
						{
							// Refの描画・保存
							bmpCacheRef = RenderPageStream(docGRef, (int)i - 1, pm);
						}
						otPath = Path.Combine(otDir, string.Format("{0}.{1}.ref.{2}", otBaseName, i, otExtention));
						using (var bitmapRef = new Bitmap(bmpCacheRef))
						{
							UtImage.Enc enc = new Enc(pm.ImageType);
							enc.JpegQuality = pm.JpegQ;
							bitmapRef.SetResolution((float)pm.Dpi, (float)pm.Dpi);
							enc.SaveImage(bitmapRef, otPath);
							bitmapRef.Dispose();
						}
					}
				}
				else
				{
					lock (fcResultMsg)
					{
						fcResultMsg.Add((int)i, string.Format("{0}:[OK]:{1}.{2}", fcs, Path.GetFileName(pdfPath), i));
					}
				}

				#endregion
				
				// dispose
				if (bmpCacheRef != null)		{ bmpCacheRef.Dispose(); }
				if (bmpCacheTgt != null)        { bmpCacheTgt.Dispose(); }
			});

			// dispose and close
			if (docG != null) { docG.Dispose(); }
			if (docGRef != null) { docGRef.Dispose(); }

			// print result msg to console
			foreach (KeyValuePair<int, string> kvp in fcResultMsg)
			{
				// The "@CMP@" prefix marks result lines in the console output.
				Console.WriteLine("@CMP@" + kvp.Value);
			}

			// save result message to data file
			if (resultDataPath != "")
			{
				// The result file is appended to, not replaced: one line with the target path,
				// then one "@CMP@" line per page.
				string	msg = pdfPath + "\n";
				foreach (KeyValuePair<int, string> kvp in fcResultMsg)
				{
					msg = msg + "@CMP@" + kvp.Value + "\n";
				}

				File.AppendAllText(resultDataPath, msg);
			}

			// 0 means every page in the range matched.
			return nRetAll;
		}
		/// <summary>
		/// ページ画像を生成しストリームを返す
		/// </summary>
		public static MemoryStream RenderPageStream(PdfiumViewer.PdfDocument docG, int index, RenderConditionParams pm = null)
		{
			bool	bDump = Check.bDump;
			bool	bThDump = Check.bThDump;

			// The caller owns the returned stream and must dispose it; it is left at its end after
			// the Save.
			MemoryStream mem = new MemoryStream();

			if (pm == null) { pm = new RenderConditionParams(); }

			PdfRenderFlags	flags = PdfRenderFlags.CorrectFromDpi | PdfRenderFlags.ForPrinting;
			
			// ＢＭＰ取得の際にRGB２４変換を挟みます。
			System.Drawing.Bitmap b = RenderRgbBitMap(docG, index, pm.Dpi, pm.Dpi, flags);
			b.Save(mem, System.Drawing.Imaging.ImageFormat.Bmp);
			mem.Flush();
			b.Dispose();

			return mem;
		}

		/// <summary>
		/// ページ番号配列の生成
		/// </summary>
		private static uint[] makePageRange(string pageRange = "1" , uint endPage = 100)
		{
			// Valid page numbers run from 1 to endPage; 0 is rejected.
			bool isRange(uint bd){ return ( 0 < bd ) && (bd <= endPage ); }

			SortedSet<uint> v = new SortedSet<uint>();

			// Each comma-separated part is either "a-b", "a-", "a-*" or a single number.
			string[] p = pageRange.Split( new char[]{',' });

			Regex aR = new Regex(@"([\d]+)[\s]*\-[\s]*([\d]*|\*)" );
			Regex kR = new Regex(@"([\d]+)");

			foreach (var s in p)
			{
				// Example with endPage 10: "1-3,5,7-*" gives 1,2,3 from "1-3", 5 from the
				// single-number branch and 7..10 from "7-*". The result is {1,2,3,5,7,8,9,10}.
				var m = aR.Match(s);
				if (m.Success)
				{
					// A part whose first number is out of range is skipped whole; digits beyond
					// uint range make uint.Parse throw OverflowException.
					uint uFrm = uint.Parse( m.Groups[1].Value );
					uint uToo = 0;
					if (isRange(uFrm))
					{
						
						// An empty or "*" end fails to parse and leaves uToo at 0, which is out of
						// range, so it becomes endPage; an end above endPage is clamped the same
						// way.
						uint.TryParse(m.Groups[2].Value , out uToo);
						if (!isRange( uToo))
						{
							uToo = endPage;
						}
						if (uFrm > uToo)
						{
							// Reversed ranges are allowed: "5-2" yields 2,3,4,5.
							Swap(ref uFrm, ref uToo);
						}
						// The count is inclusive: 7..10 gives (10 - 7) + 1 = 4 pages.
						foreach (int j in Enumerable.Range((int)uFrm, (int)(uToo - uFrm) + 1))
						{
							v.Add((uint)j);
						}
					}
				}
				else
				{
					// Reached only when a part has no "-" range; the first digit run found is
					// taken as the page.
					m = kR.Match(s);
					if (m.Success)
					{
						uint i = uint.Parse( m.Groups[1].Value);
						if (isRange(i))
						{
							v.Add(i);
						}
					}
				}
			}
			// SortedSet removes duplicates such as "1-3,2", so the array is ascending and each
			// page is rendered once.
			return v.ToArray();
		}


		/// <summary>
		/// メモリストリームに焼き付けられたＢＭＰでハッシュ値を計算する
		/// </summary>
		/// <param name="strm"></param>
		/// <returns></returns>
		public static string GetHashValue(MemoryStream strm)
		{
			// SHA-256 gives 32 bytes, shown as 64 uppercase hex characters.
			SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();

			// Rewinding is needed because streams from a Save sit at their end; without it the
			// digest would cover zero bytes.
			strm.Seek(0, System.IO.SeekOrigin.Begin);
			var bytes = sha.ComputeHash(strm);
			sha.Clear();

			StringBuilder result = new StringBuilder();

			foreach (byte b in bytes)
			{
				result.AppendFormat("{0:X2}", b);
			}

			return result.ToString(); //returns 64 character String

		}//GETHashValue

		/// <summary>
		/// 値の入れ替え
		/// </summary>
		internal static void Swap<T>(ref T a, ref T b)
		{
			T tmp = a;
			a = b;
			b = tmp;
		}
	}
}
