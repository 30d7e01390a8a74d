/*
 * Loads the image named by the first argument into a grey byte array whose rows are stride bytes
 * apart, darkens and binarizes it in place, then passes SaveBmp a table of row pointers into that
 * array.
 */
using System;
using System.Drawing;
using twodtgToolsLib;

// Turns a colour image into a black-and-white BMP: grey, automatic brightness reduction, binarization.
class Program
{
	static unsafe int Main(string[] args)
	{
		if (args.Length != 2) {
			Console.WriteLine("usage: example INPUT-IMAGE OUTPUT.bmp");
			return 2;
		}
		using (var bmp = new Bitmap(args[0]))
		{
			int width = bmp.Width, height = bmp.Height, stride = ToolsLib.AlignmentTo4(width);
			byte[] gray = ToolsLib.BitmapToGrayScaleArray(bmp, stride);
			int reduction = ToolsLib.ImageBrightnessReduction(gray, gray, width, height, stride);
			Console.WriteLine("brightness reduced by " + reduction);
			ToolsLib.ImageBinarization(gray, gray, width, height, stride);

			byte*[] rows = new byte*[height];
			bool saved;
			// Pinning both arrays keeps every row pointer valid until SaveBmp returns; row i
			// starts i*stride bytes in, e.g. 8 bytes for width 5.
			fixed (byte* image = gray)
			fixed (byte** rowTable = rows)
			{
				for (int i = 0 ; i < height ; i++) {
					rows[i] = image + i * stride;
				}
				saved = ToolsLib.SaveBmp(args[1], rowTable, width, height);
			}
			Console.WriteLine(saved ? "saved " + args[1] : "could not save " + args[1]);
			return saved ? 0 : 1;
		}
	}
}
