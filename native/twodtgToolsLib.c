/* twodtgToolsLib: the native side of ToolsLib (src/ToolsLib.cs).
 * An image is an array of row pointers, one byte a pixel, grey 0-255; only the first
 * imageWidth bytes of each row are touched. Source and destination may be the same rows. */
#include <stdio.h>

/* 画像二値化: a fixed mid-grey threshold */
void twodtg_ImageBinarization(unsigned char **imageSrc, unsigned char **imageDest,
		int imageWidth, int imageHeight)
{
	int i, j;
	for (i = 0 ; i < imageHeight ; i++) {
		for (j = 0 ; j < imageWidth ; j++) {
			imageDest[i][j] = imageSrc[i][j] >= 128 ? 255 : 0;
		}
	}
}

/* 明るさ減算: each pixel less reduction, held within 0..255 */
void twodtg_ImageBrightnessReduction(unsigned char **imageSrc, unsigned char **imageDest,
		int reduction, int imageWidth, int imageHeight)
{
	int i, j, v;
	for (i = 0 ; i < imageHeight ; i++) {
		for (j = 0 ; j < imageWidth ; j++) {
			v = imageSrc[i][j] - reduction;
			imageDest[i][j] = v < 0 ? 0 : (v > 255 ? 255 : v);
		}
	}
}

/* 明るさ減算（自動）: the reduction is how far the mean grey lies above 128; returns it */
int twodtg_ImageBrightnessAutoReduction(unsigned char **imageSrc, unsigned char **imageDest,
		int imageWidth, int imageHeight)
{
	long long sum = 0, count = (long long)imageWidth * imageHeight;
	int i, j, mean, reduction;
	for (i = 0 ; i < imageHeight ; i++) {
		for (j = 0 ; j < imageWidth ; j++) {
			sum += imageSrc[i][j];
		}
	}
	mean = count > 0 ? (int)(sum / count) : 0;
	reduction = mean > 128 ? mean - 128 : 0;
	twodtg_ImageBrightnessReduction(imageSrc, imageDest, reduction, imageWidth, imageHeight);
	return reduction;
}

static void put16(unsigned char *p, unsigned int v) { p[0] = v & 0xff; p[1] = (v >> 8) & 0xff; }
static void put32(unsigned char *p, unsigned int v) { put16(p, v & 0xffff); put16(p + 2, v >> 16); }

/* ファイルへの画像の出力: an 8-bit grey BMP, rows bottom-up, each padded to 4 bytes; 0 on success */
int twodtg_SaveBmp(const char *path, unsigned char **image, int imageWidth, int imageHeight)
{
	unsigned char header[54 + 1024] = {0};
	unsigned char pad[3] = {0};
	int rowSize = (imageWidth + 3) / 4 * 4;
	unsigned int offset = sizeof header, dataSize = (unsigned int)rowSize * imageHeight;
	int i, failed;
	FILE *fp = fopen(path, "wb");
	if (fp == NULL) {
		return 1;
	}
	header[0] = 'B'; header[1] = 'M';
	put32(header + 2, offset + dataSize);	/* file size */
	put32(header + 10, offset);				/* pixel data offset */
	put32(header + 14, 40);					/* BITMAPINFOHEADER size */
	put32(header + 18, imageWidth);
	put32(header + 22, imageHeight);		/* positive: rows bottom-up */
	put16(header + 26, 1);					/* planes */
	put16(header + 28, 8);					/* bits per pixel */
	put32(header + 34, dataSize);
	put32(header + 38, 2835);				/* 72 dpi */
	put32(header + 42, 2835);
	put32(header + 46, 256);				/* palette entries */
	for (i = 0 ; i < 256 ; i++) {			/* grey palette, B G R 0 */
		header[54 + i * 4] = header[55 + i * 4] = header[56 + i * 4] = (unsigned char)i;
	}
	failed = fwrite(header, 1, sizeof header, fp) != sizeof header;
	for (i = imageHeight - 1 ; i >= 0 && !failed ; i--) {
		failed = fwrite(image[i], 1, imageWidth, fp) != (size_t)imageWidth
			|| fwrite(pad, 1, rowSize - imageWidth, fp) != (size_t)(rowSize - imageWidth);
	}
	return (fclose(fp) != 0 || failed) ? 1 : 0;
}
