/* Stands in for the native ThumbnailReader.dll, a Windows Media Foundation frame reader that cannot
   run here. Mono finds it as libThumbnailReader.so beside the program. Every file is answered with
   MF_E_UNSUPPORTED_BYTESTREAM_TYPE, on which Thumbnails makes the frames with ffmpeg. */
#include <stdint.h>

int ThumbnailReader_Read(const uint16_t *path, double duration, int count, int width, int timeout,
	const uint16_t *outputDirectory)
{
	return (int)0xC00D36C4;
}
