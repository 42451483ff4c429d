/* Stand-in for Windows' user32: the one entry point that Shape.DragSize calls by P/Invoke. */

#define SM_CXDRAG 68
#define SM_CYDRAG 69

/* The drag threshold in pixels, as Windows sets it by default. */
int GetSystemMetrics(int index)
{
	if (index == SM_CXDRAG || index == SM_CYDRAG)
		return 4;
	return 0;
}
