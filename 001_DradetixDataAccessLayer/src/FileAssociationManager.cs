/*
 * Finds the program that opens files with a given extension for the current user. It takes the
 * first ProgID listed under that extension's OpenWithProgids key and reads the ProgID's shell open
 * command from the classes root. It then returns the executable path from that command. A missing
 * key, ProgID or command gives an empty string.
 */
using System;
using Microsoft.Win32;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for FileAssociationManager.
	/// </summary>
	public class FileAssociationManager
	{
		private FileAssociationManager()
		{
		}

		public static string GetFileAssociation(string extension)
		{
			string result = string.Empty;

			// The extension must not be empty, because its first character is read before any
			// other check; "txt" and ".txt" give the same lookup.
			if (extension[0] != '.')
				extension = "." + extension;
			
			RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\OpenWithProgids" , false);
			if (key == null)
				return result;
			string[] valueNames = key.GetValueNames();
			key.Close();

			if (valueNames.Length > 0)
			{
				key = Registry.ClassesRoot.OpenSubKey(valueNames[0] + @"\shell\open\command", false);
				if (key == null)
					return result;
				string commandLine = key.GetValue (null) as string;
				key.Close();

				if (commandLine != null)
				{
					// it would normally be of the format "c:\samplefolder with a space in it\samplefile.exe" "%1",
					// else unquoted as c:\samplefile.exe %1
					int index = commandLine.StartsWith ("\"") ? commandLine.IndexOf ('"', 1) : -1;
					// When the opening quote has no closing quote, index is -1 and the command is
					// cut at its first space instead.
					result = (index > 0) ? commandLine.Substring (1, index - 1) : commandLine.Split (' ')[0];
				}
			}
				
			return result;
		}
	}
}
