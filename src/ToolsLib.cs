/*
 * Wraps a native image library through P/Invoke and converts between GDI+ bitmaps and flat
 * grayscale byte arrays. Images travel as one byte array whose rows start every stride bytes. The
 * array-based wrappers pin that buffer, build a table of row pointers, pin the table too and hand
 * it to the native function as byte**, so the pinning lasts exactly for the native call.
 * BitmapToGrayScaleArray produces such a buffer from a bitmap, the native calls transform it in
 * place or into a second buffer, and GrayScaleArrayToBitmap or GrayScaleArrayToBitmap24RGB turn it
 * back into a bitmap.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace twodtgToolsLib
{
	public class ToolsLib
	{
		/// <summary>
		/// Every import below resolves its entry point in this one native library and uses the
		/// stdcall convention.
		/// </summary>
		const string LibName = "twodtgToolsLib.dll" ;

		/// <summary>
		/// The native side receives row-pointer tables: imageSrc and imageDest each hold
		/// imageHeight pointers, one to the start of each row.
		/// </summary>
		[DllImport(LibName
			  ,EntryPoint="twodtg_ImageBinarization"
			  ,CallingConvention=CallingConvention.StdCall
		)]
		internal unsafe static extern void ImageBinarization_(		// 画像二値化
			byte** imageSrc,	// 入力画像データ配列へのポインタの配列
			byte** imageDest,	// 出力画像データ配列へのポインタの配列
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight);	// 画像の高さ[ピクセル]

		[DllImport(LibName
			  ,EntryPoint="twodtg_ImageBrightnessReduction"
			  ,CallingConvention=CallingConvention.StdCall
		)]
		internal unsafe static extern void ImageBrightnessReduction_(		// 明るさ減算(Android向け HTC Desire HDでカメラで撮った写真がまぶしいので)
			byte** imageSrc,	// 入力画像データ配列へのポインタの配列
			byte** imageDest,	// 出力画像データ配列へのポインタの配列
			int reduction,		
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight);	// 画像の高さ[ピクセル]

		/// <summary>
		/// Returns an int computed on the native side, which the automatic overload of
		/// ImageBrightnessReduction passes straight back to its caller.
		/// </summary>
		[DllImport(LibName
			  ,EntryPoint="twodtg_ImageBrightnessAutoReduction"
			  ,CallingConvention=CallingConvention.StdCall
		)]
		internal unsafe static extern int ImageBrightnessAutoReduction_(		// 明るさ減算(Android向け HTC Desire HDでカメラで撮った写真がまぶしいので)
			byte** imageSrc,	// 入力画像データ配列へのポインタの配列
			byte** imageDest,	// 出力画像データ配列へのポインタの配列
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight);	// 画像の高さ[ピクセル]


		/// <summary>
		/// path must be a NUL-terminated byte string; the SaveBmp wrapper builds it from UTF-8 and
		/// maps a return of 0 to true.
		/// </summary>
		[DllImport(LibName
			  ,EntryPoint="twodtg_SaveBmp"
			  ,CallingConvention=CallingConvention.StdCall
		)]
		internal unsafe static extern int SaveBmp_(	// ファイルへの画像の出力
			byte* path,			// ファイルパス
			byte** image,		// 出力画像データ配列へのポインタの配列
			int imageWidth,
			int imageHeight);

		[DllImport(LibName
			  ,EntryPoint="twodtg_LoadBmp"
			  ,CallingConvention=CallingConvention.StdCall
		)]
		internal unsafe static extern int LoadBmp_(	// ファイルからの画像の取得
			byte* path,			// ファイルパス
			byte** image,		// 出力画像データ配列へのポインタの配列
			int * imageWidth,
			int * imageHeight);

		// 画像二値化
		public unsafe static void ImageBinarization(		
			byte** imageSrc,	// 入力画像データ配列へのポインタの配列
			byte** imageDest,	// 出力画像データ配列へのポインタの配列
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight)	// 画像の高さ[ピクセル]
		{
			// C側にはビットマップそのままのポインタを渡す
			ImageBinarization_(imageSrc,imageDest,imageWidth,imageHeight);

		}

		// 画像二値化
		public unsafe static void ImageBinarization(		
			byte[] imageSrc,	// 入力画像データ配列へのポインタの配列
			byte[] imageDest,	// 出力画像データ配列へのポインタの配列
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight,	// 画像の高さ[ピクセル]
			int stride)			// stride値[Byte]
		{
			// fixedブロックの中でないと絶対アドレスに変更できない固定配列や、
			// fixedブロックに書くまでもないポインタ配列は、
			// とりあえず、new byte*で確保しておいて、個別に代入

			int i;

			// Row table for the source: entry i will hold base + i*stride, e.g. stride 8 gives
			// offsets 0, 8, 16. It is allocated here but filled only once the byte arrays are
			// pinned, because only then is their address fixed.
			byte*[] imageSrcBmp = new byte *[imageHeight];		// byte*の配列を作っておく
			byte*[] imageDestBmp = null;

			fixed(byte* imageSrcBmpArray = imageSrc )
			fixed(byte* imageDestBmpArray = imageDest )
			{
				// C側にはビットマップそのままのポインタを渡す
				if (imageSrc != imageDest) {
					// Separate output buffer: a second table is filled in step with the first
					// using the same stride, so both arrays must use the same row layout.
					imageDestBmp = new byte *[imageHeight];
					for (i = 0 ; i < imageHeight ; i++) {
						imageSrcBmp[i]  = imageSrcBmpArray  + (i * stride);
						imageDestBmp[i] = imageDestBmpArray + (i * stride);
					}
				} else {
					for (i = 0 ; i < imageHeight ; i++) {
						imageSrcBmp[i]  = imageSrcBmpArray  + (i * stride);
					}
					// Same array for input and output: the destination reuses the source table, so
					// the native call reads and writes the same memory.
					imageDestBmp = imageSrcBmp;
				}

				// The tables are managed arrays as well and must be pinned to get byte**. The call
				// sits inside all four fixed blocks because the row pointers stay valid only while
				// the byte arrays remain pinned.
				fixed(byte**  ptrImageSrc  = imageSrcBmp)
				fixed(byte**  ptrImageDest = imageDestBmp)
				{
					ImageBinarization_(ptrImageSrc,ptrImageDest,imageWidth,imageHeight);
				}
			}
		}

		// 明るさ減算
		public unsafe static void ImageBrightnessReduction(		
			byte** imageSrc,	// 入力画像データ配列へのポインタの配列
			byte** imageDest,	// 出力画像データ配列へのポインタの配列
			int reduction,		// 減少値
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight)	// 画像の高さ[ピクセル]
		{
			// C側にはビットマップそのままのポインタを渡す
			ImageBrightnessReduction_(imageSrc,imageDest,reduction,imageWidth,imageHeight);

		}

		// 明るさ減算
		public unsafe static void ImageBrightnessReduction(		
			byte[] imageSrc,	// 入力画像データ配列へのポインタの配列
			byte[] imageDest,	// 出力画像データ配列へのポインタの配列
			int reduction,		// 減少値
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight,	// 画像の高さ[ピクセル]
			int stride)			// stride値[Byte]
		{
			// fixedブロックの中でないと絶対アドレスに変更できない固定配列や、
			// fixedブロックに書くまでもないポインタ配列は、
			// とりあえず、new byte*で確保しておいて、個別に代入

			int i;

			// Same row-table construction as the array overload of ImageBinarization, including
			// the shared table when source and destination are one array.
			byte*[] imageSrcBmp = new byte *[imageHeight];		// byte*の配列を作っておく
			byte*[] imageDestBmp = null;

			fixed(byte* imageSrcBmpArray = imageSrc )
			fixed(byte* imageDestBmpArray = imageDest )
			{
				// C側にはビットマップそのままのポインタを渡す
				if (imageSrc != imageDest) {
					imageDestBmp = new byte *[imageHeight];
					for (i = 0 ; i < imageHeight ; i++) {
						imageSrcBmp[i]  = imageSrcBmpArray  + (i * stride);
						imageDestBmp[i] = imageDestBmpArray + (i * stride);
					}
				} else {
					for (i = 0 ; i < imageHeight ; i++) {
						imageSrcBmp[i]  = imageSrcBmpArray  + (i * stride);
					}
					// In-place case: the native call writes its result back into imageSrc.
					imageDestBmp = imageSrcBmp;
				}

				fixed(byte**  ptrImageSrc  = imageSrcBmp)
				fixed(byte**  ptrImageDest = imageDestBmp)
				{
					// The reduction value is forwarded unchanged; its range is decided by the
					// native side.
					ImageBrightnessReduction_(ptrImageSrc,ptrImageDest,reduction,imageWidth,imageHeight);
				}
			}

		}

		// 明るさ減算（減算値は自動で求める）
		public unsafe static int ImageBrightnessReduction(		
			byte[] imageSrc,	// 入力画像データ配列へのポインタの配列
			byte[] imageDest,	// 出力画像データ配列へのポインタの配列
			int imageWidth,		// 画像の幅[ピクセル]
			int imageHeight,	// 画像の高さ[ピクセル]
			int stride)			// stride値[Byte]
		{
			// fixedブロックの中でないと絶対アドレスに変更できない固定配列や、
			// fixedブロックに書くまでもないポインタ配列は、
			// とりあえず、new byte*で確保しておいて、個別に代入

			int i;

			byte*[] imageSrcBmp = new byte *[imageHeight];		// byte*の配列を作っておく
			byte*[] imageDestBmp = null;

			fixed(byte* imageSrcBmpArray = imageSrc )
			fixed(byte* imageDestBmpArray = imageDest )
			{
				// C側にはビットマップそのままのポインタを渡す
				if (imageSrc != imageDest) {
					imageDestBmp = new byte *[imageHeight];
					for (i = 0 ; i < imageHeight ; i++) {
						imageSrcBmp[i]  = imageSrcBmpArray  + (i * stride);
						imageDestBmp[i] = imageDestBmpArray + (i * stride);
					}
				} else {
					for (i = 0 ; i < imageHeight ; i++) {
						imageSrcBmp[i]  = imageSrcBmpArray  + (i * stride);
					}
					imageDestBmp = imageSrcBmp;
				}

				fixed(byte**  ptrImageSrc  = imageSrcBmp)
				fixed(byte**  ptrImageDest = imageDestBmp)
				{
					// Returning from inside the fixed blocks releases the pins only after the
					// native call has finished.
					return ImageBrightnessAutoReduction_(ptrImageSrc,ptrImageDest,imageWidth,imageHeight);
				}
			}

		}



		// ファイルへの画像の出力
		public unsafe static Boolean SaveBmp(		
			string path,		// ファイルパス
			byte** image,		// 出力画像データ配列へのポインタの配列
			int imageWidth,
			int imageHeight)
		{
			// fixed内では、ローカル変数のpathではなく、引数のpathをfixedに渡す
			// C側の文字列として渡すので終端の\0を付ける
			fixed (byte * bytePath = System.Text.Encoding.UTF8.GetBytes(path + "\0"))
			{
				// Only 0 from the native side counts as success; any other return value gives
				// false.
				return SaveBmp_(bytePath,image,imageWidth,imageHeight) == 0;
			}
		}

		/// <summary>
		/// Converts a bitmap to one gray byte per pixel laid out with the caller's stride. stride
		/// should be at least the width, otherwise rows written through imgArray overlap; bytes
		/// between width and stride stay 0.
		/// </summary>
		public unsafe static byte[] BitmapToGrayScaleArray(Bitmap bmp, int stride)
		{
			BitmapData bitmapData = null;
			int toppadding, lineWidthBy3padding;
			int bmpHeight = bmp.Height;
			int bmpWidth = bmp.Width;
			byte[] retVal = null;
			byte*[] imgArray = null;
			int line = 0;
			try
			{
				// Zero-filled buffer of stride*height bytes, e.g. height 3 and stride 8 give 24
				// bytes.
				retVal = new byte[stride*bmp.Height] ;

				imgArray = new byte *[bmp.Height];
				fixed(byte * retArray = retVal )
				{
					for (int i = 0 ; i < bmp.Height ; i ++) {
						imgArray[i] = retArray + i * stride;
					}

					// Locking as Format24bppRgb makes GDI+ present every pixel as 3 bytes whatever
					// the bitmap's own format, which the byte arithmetic below relies on.
					bitmapData =
					  bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
					  ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

					// ロックしたメモリ領域を操作するためにポインタを取得する
					var ptr = (byte*)bitmapData.Scan0;

					toppadding = 0;

					// Source row offset is width*3 padded up to a multiple of 4, e.g. width 5
					// gives 15, padded to 16 bytes per row; bitmapData.Stride is not read.
					lineWidthBy3padding = AlignmentTo4(bmpWidth * 3);
					for (int i = 0; i <= (bmpHeight - 1); i++)
					{

						line = toppadding;

						// Each gray value is the integer mean of B, G and R, e.g. 10, 20, 31 give
						// 61 / 3 = 20.
						for (int j = 0; j <= (bmpWidth - 1); j++)
						{
							// ビットマップはメモリ上、B,G,Rの順に格納されています。

							imgArray[i][j] = (byte) ((ptr[line] + ptr[line+1] + ptr[line+2]) / 3);

							line = line + 3;
						}

						toppadding = toppadding + lineWidthBy3padding;
					}
				}
			}
			finally
			{
				//アンロックしないとVisualStudioが異常終了する。
				bmp.UnlockBits(bitmapData);
			}
			imgArray = null;
			return retVal;
		}

		public unsafe static Bitmap GrayScaleArrayToBitmap(byte[] image,int imageWidth,int imageHeight,int stride)
		{
			BitmapData bitmapData = null;
			// In 8-bit indexed format each pixel byte is a palette index, so the palette set below
			// makes index i show gray level i.
			Bitmap bmp = new Bitmap(imageWidth,imageHeight,PixelFormat.Format8bppIndexed);
			int location = 0;

			try
			{
				fixed (byte * pImage = image )
				{
					// The palette is read, edited and assigned back; the assignment is what
					// applies the edited entries to the bitmap.
					ColorPalette monoPalette = bmp.Palette;
					for (int i = 0 ; i < monoPalette.Entries.Length ; i ++) {
						monoPalette.Entries[i] = Color.FromArgb(i,i,i);
					}
					bmp.Palette = monoPalette;

					bitmapData =
					  bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
					  ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed); // モノクロビットマップ用の引数

					 // ロックしたメモリ領域を操作するためにポインタを取得する
					var ptr = (byte*)bitmapData.Scan0;

					for (int i = 0 ; i < imageHeight ; i ++ )
					{
						// Source rows are stride bytes apart, the bitmap's rows bitmapData.Stride.
						location = i * bitmapData.Stride;
						for (int j = 0 ; j < imageWidth ; j ++ )
						{
							// Copies exactly imageWidth bytes per row, so padding in either buffer
							// is never touched.
							ptr[location + j] = pImage[i * stride + j];
						}
					}

				}
			}
			finally
			{
				if (bmp != null) {
					//アンロックしないとVisualStudioが異常終了する。
					bmp.UnlockBits(bitmapData);
				}
			}
			return bmp;
		}

		public unsafe static Bitmap GrayScaleArrayToBitmap24RGB(byte[] image,int imageWidth,int imageHeight,int stride)
		{
			// 元絵像がグレースケールで、ビットマップ編集のために24bit形式に変換するプログラム
			Bitmap bmp = new Bitmap(imageWidth,imageHeight,PixelFormat.Format24bppRgb);
			BitmapData bitmapData = null;

			int bmpHeight = bmp.Height;
			int bmpWidth = bmp.Width;
			int location = 0;
			int toppadding = 0;
			// Destination rows use the same padded width*3 rule as BitmapToGrayScaleArray, e.g.
			// width 7 gives 21, padded to 24; the source advances by stride instead.
			int lineWidthBy3padding = AlignmentTo4(bmpWidth * 3);

			int line = 0;
			try
			{
				bitmapData = bmp.LockBits(
                       new Rectangle(0, 0, bmp.Width, bmp.Height),ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb); // 24bpp対応ビットマップ用の引数

					// ロックしたメモリ領域を操作するためにポインタを取得する
					var ptr = (byte*)bitmapData.Scan0;

				{
					byte elm;
					for (int i = 0 ; i < bmpHeight ; i ++ )
					{
						line = toppadding;
						// Start of source row i; location then moves one byte per pixel while line
						// moves three.
						location = i * stride;
						for (int j = 0 ; j < bmpWidth ; j ++ )
						{
							elm = image[location ++];
							ptr[line++] = elm; // B
							ptr[line++] = elm; // G
							ptr[line++] = elm; // R
						}
						toppadding += lineWidthBy3padding;
					}
				}
			}
			catch(System.Exception)
			{
				// Any failure while writing pixels gives null instead of a partly written bitmap,
				// which is unlocked and disposed here so that it does not leak.
				bmp.UnlockBits(bitmapData);
				bmp.Dispose();
				// Setting bmp to null makes the finally block skip its UnlockBits, so a disposed
				// bitmap is not unlocked a second time.
				bmp = null;
				return null;
			}
			finally
			{
				if (bmp != null) {
					//アンロックしないとVisualStudioが異常終了する。
					bmp.UnlockBits(bitmapData);
				}
			}
			return bmp;
		}


        //4バイトに満たないデータは0でパディングされ、合計で4の倍数
        //にアライメントされます。
        public static int AlignmentTo4(int val)
        {
            // Rounds up to the next multiple of 4: 15 % 4 = 3, so 12 + 4 = 16, while 16 is
            // returned unchanged.
            var paddingNum = (val % 4);
            if ( paddingNum != 0 ) {
                return (val - paddingNum) + 4;
            }
            return val;
        }

	}
}
