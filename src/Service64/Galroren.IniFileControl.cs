using System.Runtime.InteropServices;
using System.Text;

namespace IniFileControlTool
{	
	/// <summary>
	/// Wraps the Win32 profile-string calls for one INI file. Each read and write opens the file at
	/// the path given to the constructor.
	/// </summary>
	public class IniFileControl
	{
		///////////////////////////
		//
		// P R I V A T E  V A R I A B L E S
		//
		///////////////////////////
		
		string path;
		
		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
	   
	    [DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
		
		
		///////////////////////////
		//
		// C O N S T R U C T O R
		//
		///////////////////////////
		
		public IniFileControl(string INIPath)
		{
			path = INIPath;
		}

		
		///////////////////////////
		//
		// W R I T E  R O U T I N E
		//
		///////////////////////////
	
		public void IniWriteValue(string Section, string Key, string Value)
		{
			WritePrivateProfileString(Section, Key, Value, this.path);
		}
		
		
		///////////////////////////
		//
		// R E A D  R O U T I N E
		//
		///////////////////////////
		public string IniReadValue(string Section, string Key, string DefaultValue)
		{
			
			StringBuilder temp = new StringBuilder(255);
			// The 255-character buffer caps reads, so a longer value comes back cut short. A
			// missing section or key returns DefaultValue.
			GetPrivateProfileString(Section, Key, DefaultValue, temp, 255, this.path);
			return temp.ToString();
		}
	}
}
