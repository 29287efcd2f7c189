using System;
using System.IO;
using System.Linq;

namespace MonoTail
{
	partial class MainClass
	{
		/// <summary>
		/// Prints the last lineCount lines of a file, or all of them when the file has fewer.
		/// </summary>
		/// <param name="path">Path of file.</param>
		private static void printLastLines(string path)
		{
			try
			{
				foreach(string line in File.ReadLines(path).TakeLast(lineCount))
				{
					Console.WriteLine(line);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("printLastLines(): Exception: " + e.Message);
			}
		}
	}
}
