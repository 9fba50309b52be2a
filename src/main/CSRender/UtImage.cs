/*
 * Encodes System.Drawing images to files with a GDI+ encoder picked by MIME type. SetImageType
 * normalizes names such as "JPG" or "tif" to MIME subtypes, and GetInfo finds the matching encoder
 * among the installed ones. SaveImage always passes a quality parameter built from JpegQuality,
 * and an imageType argument can replace the stored type for one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace CSRender.UtImage
{
	public class Enc
	{
		private string ImageType = "jpeg";
		/// <summary>
		/// JPEGの品質
		/// </summary>
		public long JpegQuality {
			// Declared long so EncoderParameter's long overload builds the quality value;
			// RenderPDF passes its int JpegQ here.
			get;
			set;
		} = 91L;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="imageType"></param>
		public Enc ( string imageType = "jpeg")
		{
			this.SetImageType(imageType);
		}

		/// <summary>
		/// 保存形式を指定
		/// </summary>
		public Enc SetImageType(string imageType)
		{
			// Examples: "JPG" becomes "jpeg" and "TIF" becomes "tiff"; any other name is kept
			// lowercased, so "BMP" looks up "image/bmp".
			string it = imageType.ToLower();

			if (it == "jpeg" || it == "jpg")
			{
				ImageType = "jpeg";
			}
			else if (it == "png")
			{
				ImageType = "png";
			}
			else if (it == "tif" || it == "tiff")
			{
				ImageType = "tiff";
			}
			else
			{
				ImageType = it;
			}
			return this;
		}

		public int	SaveImage(System.Drawing.Bitmap bitmap , string path, string imageType = null)
		{
			// GetParams always returns a fresh object, so the encoder-parameter Save overload is
			// the one taken.
			var	encParams = this.GetParams();
			// A temporary Enc normalizes the override the same way SetImageType does; null keeps
			// this instance's type.
			string it = imageType == null ? null : new Enc(imageType).ImageType;	// jpg,tifもMimeTypeの名前にする
			if (encParams != null)
			{
				bitmap.Save(path, GetInfo(it), encParams);
				encParams.Dispose();
			}
			else
			{
				var	fmt = new ImageFormat(this.GetInfo(it).FormatID);
				bitmap.Save(path, fmt);
			}
			return 0;
		}
		public int	SaveImage(System.Drawing.Image image , string path, string imageType = null )
		{
			var	encParams = this.GetParams();
			string it = imageType == null ? null : new Enc(imageType).ImageType;	// jpg,tifもMimeTypeの名前にする
			if (encParams != null)
			{
				image.Save(path, GetInfo(it), encParams);
				encParams.Dispose();
			}
			else
			{
				var	fmt = new ImageFormat(this.GetInfo(it).FormatID);
				image.Save(path, fmt);
			}
			return 0;
		}

		/// <summary>
		/// Prints the TIFF encoder's supported parameters to the console, making a 100x100 bitmap
		/// when none is given; any exception is printed and swallowed.
		/// </summary>
		public static void	GetSupportedParameters( Bitmap bitmap1 = null)
		{
			try
			{
				if (bitmap1 == null)
				{
					bitmap1 = new Bitmap(100, 100);
					var bitmap1Data = bitmap1.LockBits(new Rectangle(0, 0, 100, 100), ImageLockMode.ReadOnly, bitmap1.PixelFormat);
					bitmap1.UnlockBits(bitmap1Data);
				}
				ImageCodecInfo info = GetEncoderInfo(System.Drawing.Imaging.ImageFormat.Tiff);

				var parms = bitmap1.GetEncoderParameterList(info.Clsid).Param;
				for (int i = 0; i < parms.Length; i++)
				{
					Console.WriteLine(
						"Param " + i +
						" holds " + parms[i].NumberOfValues +
						" items of type " + parms[i].ValueType +
						"\r\nGuid category: " + parms[i].Encoder.Guid + "\r\n"
						);
				}
			}
			catch (System.Exception e)
			{
				Console.WriteLine("Ignore error =" + e.ToString());
			}
		}



		/// <summary>
		/// 保存パラメータを生成する
		/// </summary>
		private EncoderParameters GetParams()
		{
			// Holds only the quality entry, taken from JpegQuality for every image type.
			List<EncoderParameter> pars = new List<EncoderParameter>();

			// jpegQuality処理
			pars.Add(new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, this.JpegQuality));

			EncoderParameters encParams = new EncoderParameters(pars.Count);
			for (int i=0; i< pars.Count; i++)
			{
				encParams.Param[i] = pars[i];
			}

			return encParams;
		}


		private ImageCodecInfo GetInfo(string it = null )
		{
			if (it == null)
			{
				it = this.ImageType;
			}
			// The type becomes a MIME string such as "image/jpeg"; with no matching installed
			// encoder the result is null.
			return GetEncoderInfo("image/" + it);
		}

		/// <summary>
		/// ImageFormatから設定情報を取得します
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(System.Drawing.Imaging.ImageFormat f)
		{
			foreach (var encoder in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
			{
				// Matches the encoder whose format GUID equals the ImageFormat's GUID; null when
				// none is installed.
				if (encoder.FormatID == f.Guid) { return encoder; }
			}
			return null;
		}
		/// <summary>
		/// MineTypeから設定情報を取得します
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(string mineType)
		{
			foreach (var encoder in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
			{
				if (encoder.MimeType == mineType) { return encoder; }
			}
			return null;
		}
	}
}
