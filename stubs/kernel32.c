/* Stand-in for Windows' kernel32: the one entry point that WebPageNotification.GetPhoto calls by P/Invoke. */

#include <string.h>

void RtlMoveMemory(void *dest, const void *src, int len)
{
	memmove(dest, src, (size_t)len);
}
