/*
 * xUnit checks of ToolsLib on small hand-built arrays whose rows carry padding bytes, so each test
 * also shows which bytes a routine leaves alone; the save and conversion tests read results back
 * through System.Drawing bitmaps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using twodtgToolsLib;
using Xunit;

namespace twodtgToolsLib.Tests
{
	public class ToolsLibTests
	{
		[Fact]
		public void BinarizationSeparateAndInPlaceLeavesPadding()
		{
			// 3x2 images in rows of stride 4; the fourth byte of each row is padding.
			byte[] src = new byte[] { 0, 127, 128, 99, 255, 200, 1, 99 };
			byte[] dest = new byte[8];
			ToolsLib.ImageBinarization(src, dest, 3, 2, 4);
			// With a separate destination, 127 falls to 0 and 128 rises to 255, while the
			// destination's padding stays 0.
			Assert.Equal(new byte[] { 0, 0, 255, 0, 255, 255, 0, 0 }, dest);

			// In place, the padding value 99 survives untouched.
			ToolsLib.ImageBinarization(src, src, 3, 2, 4);
			Assert.Equal(new byte[] { 0, 0, 255, 99, 255, 255, 0, 99 }, src);
		}

		[Fact]
		public void FixedReductionClampsAtZero()
		{
			byte[] src = new byte[] { 0, 50, 200, 99, 30, 31, 255, 99 };
			byte[] dest = new byte[8];
			// Subtracting 31: 50 gives 19, 200 gives 169, 30 and 31 clamp to 0, and 255 gives 224;
			// padding in dest stays 0.
			ToolsLib.ImageBrightnessReduction(src, dest, 31, 3, 2, 4);
			Assert.Equal(new byte[] { 0, 19, 169, 0, 0, 0, 224, 0 }, dest);
		}

		[Fact]
		public void AutoReductionTakesMeanAbove128()
		{
			// Mean of the six pixels is 158, so 30 comes off each.
			byte[] img = new byte[] { 158, 158, 100, 99, 216, 158, 158, 99 };
			Assert.Equal(30, ToolsLib.ImageBrightnessReduction(img, img, 3, 2, 4));
			Assert.Equal(new byte[] { 128, 128, 70, 99, 186, 128, 128, 99 }, img);

			// This mean is 768/6 = 128, not above 128, so nothing is subtracted and the image is
			// unchanged.
			byte[] dark = new byte[] { 128, 0, 255, 99, 255, 0, 130, 99 };
			Assert.Equal(0, ToolsLib.ImageBrightnessReduction(dark, dark, 3, 2, 4));
			Assert.Equal(new byte[] { 128, 0, 255, 99, 255, 0, 130, 99 }, dark);
		}

		[Fact]
		public unsafe void SaveBmpReadsBackAndFailsOnMissingFolder()
		{
			// Width 5 rows are padded to 8 in the file, whose name is not ASCII.
			byte[] img = new byte[5 * 2];
			for (int i = 0 ; i < img.Length ; i++) img[i] = (byte)(i * 25);
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "画像.bmp");
			fixed (byte* p = img)
			{
				byte** rows = stackalloc byte*[2];
				rows[0] = p;
				rows[1] = p + 5;
				Assert.True(ToolsLib.SaveBmp(path, rows, 5, 2));
				// A folder that does not exist makes SaveBmp return false rather than throw.
				Assert.False(ToolsLib.SaveBmp(Path.Combine(path + ".none", "x.bmp"), rows, 5, 2));
			}
			// Reading back, each pixel's red channel equals the stored grey byte i*25.
			using (var bmp = new Bitmap(path))
			{
				Assert.Equal(new Size(5, 2), bmp.Size);
				for (int y = 0 ; y < 2 ; y++)
					for (int x = 0 ; x < 5 ; x++)
						Assert.Equal(img[y * 5 + x], bmp.GetPixel(x, y).R);
			}
			File.Delete(path);
		}

		[Fact]
		public void BitmapToGrayScaleArrayTakesMeanOfBGR()
		{
			using (var bmp = new Bitmap(5, 2, PixelFormat.Format24bppRgb))
			{
				bmp.SetPixel(0, 0, Color.FromArgb(30, 60, 90));
				bmp.SetPixel(4, 1, Color.FromArgb(255, 255, 0));
				// Stride 8 for width 5 gives 8*2 = 16 bytes; pixel (0,0) is (30+60+90)/3 = 60, and
				// pixel (4,1) at offset 8+4 is (255+255+0)/3 = 170.
				byte[] gray = ToolsLib.BitmapToGrayScaleArray(bmp, 8);
				Assert.Equal(16, gray.Length);
				Assert.Equal(60, gray[0]);
				Assert.Equal(170, gray[8 + 4]);
			}
		}

		[Fact]
		public void GrayScaleArrayToBitmapsKeepEveryPixelForAnyStride()
		{
			// Pixel (x, y) is 10*y + x + 1 in rows of stride 7, which neither bitmap uses.
			byte[] img = new byte[7 * 3];
			for (int y = 0 ; y < 3 ; y++)
				for (int x = 0 ; x < 5 ; x++)
					img[y * 7 + x] = (byte)(10 * y + x + 1);
			// Both conversions must skip the two extra bytes of each stride-7 row and yield opaque
			// greys equal to the stored values.
			using (var indexed = ToolsLib.GrayScaleArrayToBitmap(img, 5, 3, 7))
			using (var rgb = ToolsLib.GrayScaleArrayToBitmap24RGB(img, 5, 3, 7))
			{
				for (int y = 0 ; y < 3 ; y++)
					for (int x = 0 ; x < 5 ; x++)
					{
						int grey = Color.FromArgb(img[y * 7 + x], img[y * 7 + x], img[y * 7 + x]).ToArgb();
						Assert.Equal(grey, indexed.GetPixel(x, y).ToArgb());
						Assert.Equal(grey, rgb.GetPixel(x, y).ToArgb());
					}
			}
			// A 10-byte array, shorter than three rows of 7, gives null.
			Assert.Null(ToolsLib.GrayScaleArrayToBitmap24RGB(new byte[10], 5, 3, 7));
		}

		[Fact]
		public void AlignmentTo4RoundsUp()
		{
			// 13 rounds up to 16; an exact multiple stays as it is.
			Assert.Equal(16, ToolsLib.AlignmentTo4(13));
			Assert.Equal(16, ToolsLib.AlignmentTo4(16));
		}
	}
}
