/*
 * Exception type for IPAD library failures; both factories prefix the message with "Msg:", and one
 * also appends the last Win32 error as eight hex digits.
 */
using System;
using System.Runtime.InteropServices;

namespace IPADLib
{

	public class IPADException : System.ApplicationException
	{
		public IPADException(string strMessage) : base (strMessage)
		{}

		static public IPADException GenerateWithWinError( string strMessage )
		{
			// GetLastWin32Error returns the error saved by the most recent P/Invoke call marked
			// SetLastError, so this must run before any other such call. For example, "open" with
			// error 2 gives "Msg:open WinEr:00000002".
			return new IPADException( String.Format("Msg:{0} WinEr:{1:X8}", 
				strMessage, Marshal.GetLastWin32Error() ));
		}

		static public IPADException GenerateError( string strMessage )
		{
			return new IPADException( String.Format("Msg:{0}", strMessage) );
		}
	}
}
