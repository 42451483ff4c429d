// Stand-in for the COM release call. Under Mono, System.Runtime.InteropServices.Marshal.ReleaseComObject
// throws for anything that is not a COM object, and the Collabrary stand-ins are plain objects. Inside
// namespace WebTracker this class is found before the imported one, so the program's calls land here.
namespace WebTracker
{
	public class Marshal
	{
		/// <summary>
		/// The stand-in objects hold only managed memory, so there is nothing to release; the result
		/// is the reference count left, as the COM call gives it.
		/// </summary>
		public static int ReleaseComObject(object o)
		{
			return 0;
		}
	}
}
