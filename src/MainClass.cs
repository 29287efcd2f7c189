using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;

namespace MonoTail
{
	partial class MainClass
	{
		private static int lineCount = 10;
		private static bool watch = false;
		private static Dictionary<string,long> fileWatchMap = new Dictionary<string, long>();
		private static string lastFile = "";
		private static string path;
		
		public static void Main (string[] args)
		{
			
			parseArg(args);
			Console.WriteLine("lineCount set to '" + lineCount + "'");
			Console.WriteLine("watch flag is '" + watch);
			Console.WriteLine("path to watch: '" + path + "'\n\n");
			
			if(watch == true)
			{
				fileWatchFunction();
			} 
			else
			{
				printLastLines(path);	
			}
			
			
			// Main blocks here until q is pressed. Watching needs this, because the watcher is
			// only reachable through a local variable and its events stop once the process exits.
			char key = ' ';
			do
			{
				key = Console.ReadKey().KeyChar;
				Console.WriteLine("");
				
			} while(key != 'q');
			
		}
		
		/// <summary>
		/// Prints all new lines since last time a file was 'touched'
		/// </summary>
		/// <param name="path">String containing filepath</param>
		private static void printAllNewLines(string path)
		{
			long currentPos = 0;
			//Read from file until we reach the position where we last read
			
			
			//if dictionary map is empty, read the entire file (tail -f)
			long lastPos = dictCheck(path);
			long fileSize = getFileSize(path);
			
			//Ascii example
			Encoding ascii = Encoding.ASCII;
			
			int tries = 0;
			bool retry = true;
			
			if(fileSize > lastPos)
			{
				while(retry)
				{
					try
					{
						// Opened read-only and shared, so a writer holding the file neither blocks
						// nor is blocked. If File.Open still throws, the catch counts the failure
						// and the loop tries again, up to four attempts in all.
						BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
						
						//file is longer than last time we read file, so print every byte
						using (reader)
						//i will use our written dictionary map to indicate the
						//length of a file last time it was read..
						while(currentPos < fileSize )
						{
							byte[] currentByte = reader.ReadBytes(1);
							// Bytes from lastPos on are new. With lastPos 0 on a new 5-byte file,
							// bytes 0 to 4 are printed.
							if (currentPos >= lastPos)
							{
								//our ascii encoding conversion gets the text equivalent
								Console.Write(ascii.GetString(currentByte));
							}
							currentPos++;
						}
					
						//our watchMap key is the full path of file
						fileWatchMap[path] = fileSize;
						retry = false;
					}
					catch(Exception e)
					{
						tries++;
						// After the fourth failure the loop stops and only the stack trace is
						// printed, with the stored position left unchanged.
						if(tries > 3)
						{
							retry = false;
							Console.WriteLine("STACKTRACE:\n" + e.StackTrace);
						}
					}
				}
			}
			else if(fileSize < lastPos)
			{
				// The file is now shorter than the stored position, so the position is reset to
				// the new length and nothing is printed this time.
				Console.WriteLine("\n[" + path + "] {warning} Appears if file has changed completely. Next change will print modified lines.");
				fileWatchMap[path] = fileSize;
			}
			
		}
		
		
		/// <summary>
		/// Create a file watch system and monitor the full path for file changes
		/// </summary>
		private static void fileWatchFunction()
		{
			FileSystemWatcher watcher = new FileSystemWatcher ();
			// A file is watched through its directory, with its name as the filter.
			if(File.Exists(path))
			{
				watcher.Path = Path.GetDirectoryName(Path.GetFullPath(path));
				watcher.Filter = Path.GetFileName(path);
			}
			else
			{
				watcher.Path = path;
			}
			
			//see http://msdn.microsoft.com/en-us/library/system.io.notifyfilters%28v=vs.110%29.aspx
			watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | 
								   NotifyFilters.LastWrite | NotifyFilters.LastAccess;
			
			//watch for file changes, call OnChanged()
			watcher.Changed += new FileSystemEventHandler (OnChanged);
			watcher.Created += new FileSystemEventHandler (OnChanged);
			watcher.Deleted += new FileSystemEventHandler (OnChanged);
			watcher.Renamed += new RenamedEventHandler(OnRenamed);
			
			// Events arrive on thread-pool threads. The static dictionary and lastFile are shared
			// with them without a lock.
			watcher.EnableRaisingEvents = true;
		}
		
		/// <summary>
		/// Targeted file changes
		/// "For files with multiple changes, it is common for this event to fire twice."
		/// 	- http://ss64.com/net/syntax-filesystemwatcher.html
		///  Reference: http://msdn.microsoft.com/en-us/library/system.io.filesystemwatcher.changed.aspx
		/// </summary>
		/// <param name="source">Object source.</param>
		/// <param name="e">Parameters like file path.</param>
		private static void OnChanged (object source, FileSystemEventArgs e)
		{
			// The header is printed only when the path differs from the previous event, so
			// repeated events for the same file run on under one heading.
			if(lastFile != e.FullPath)
			{
				Console.WriteLine("\n\nFile: " + e.FullPath + "\n----------------------------------------");
			}
			
			lastFile = e.FullPath;
			
			// This adds the path with position 0 first, so the indexer below cannot throw
			// KeyNotFoundException for a file seen for the first time.
			dictCheck(e.FullPath);
			
			if(watch)
			{
				//see if filesize has changed since last time we printed
				if(fileWatchMap[e.FullPath] != getFileSize(e.FullPath))
				{
					printAllNewLines(e.FullPath);
				}	
			}
			else
			{
				printLastLines (e.FullPath);
			}
			
		}
		
		private static void OnRenamed (object source, RenamedEventArgs e)
		{
			Console.WriteLine ("File: {0} renamed to {1}", e.OldFullPath, e.FullPath);	
			//This is probably counted as a "file change" if the file had contents modified at
			//time of rename, but adding the file in may also trigger the "File Change" event.
		}
		
		
		#region Dict Functions
		
		/// <summary>
		/// Checks if path is a key in fileWatchMap, if so return path else add path to dictionary
		/// with initial pos 0.
		/// </summary>
		/// <returns>value of path key</returns>
		/// <param name="path">Path.</param>
		private static long dictCheck(string path)
		{
			long lastPos;
			try 
			{
				if(fileWatchMap.ContainsKey(path))
				{
					lastPos = fileWatchMap[path];
				}
				else
				{
					// A path is added with position 0, so the first read of that file prints it
					// whole.
					fileWatchMap.Add(path, 0);
					lastPos = 0;
				}	
			}
			catch(Exception e)
			{
				Console.WriteLine("dictCheck(): Exception: " + e.Message);
				lastPos = 0;
			}
			
			return lastPos;
		}
		
		/// <summary>
		/// Gets the length of the file.
		/// </summary>
		/// <returns>The file size.</returns>
		/// <param name="path">Path of file.</param>
		private static long getFileSize(string path)
		{
			FileInfo fileMetrics;
			long pos;
			try
			{
				fileMetrics = new FileInfo(path);
				pos = fileMetrics.Length;
				
			}
			catch(Exception e)
			{
				Console.WriteLine("getFileSize(): Exception: " + e.Message);
				// If the length cannot be read, 0 is returned, which in printAllNewLines looks
				// like a file that has shrunk.
				pos = 0;
			}
			return pos;
		}

		#endregion
		
		
		/// <summary>
		/// Parses the argument.
		/// 
		/// Acceptable args...
		/// 
		/// ex. ./start mylogs.txt       <--- don't watch for changes / prints last 10 lines of file
		/// ex. ./start mylogs.txt -f    <--- behaves similarily to "tail -f"; watching files
		/// ex. ./start mylogs.txt -f0   <--- does not print any lines, useful for debugging only
		/// ex. ./start mylogs.txt -50f   <--- prints lastest 50 lines, watches for changes
		/// ex. ./start mylogs.txt -50   <--- prints lastest 50 lines, doesn't watch for changes
		/// </summary>
		/// <param name="args">Argument.</param>
		private static void parseArg(string[] args)
		{
			// With no arguments, path stays null.
			if(args.Length > 1)
			{
				for(int i=0; i<args.Length; i++)
				{
					String param = args[i];
					if(param.StartsWith("-"))
					{
						
						//get the length of parameter, possible to have multiple flags
						//after dash
						int len = param.Length-1;
						
						//do this pre-emptively in order to set watch=true before
						//setting default value of lineCount below.
						if(len == 1 && param.Substring(1,1).Contains("f")){
							watch = true;
							continue;
						}	
						
						if(len > 0)
						{
							// A count may be joined with f, as in -50f.
							if(param.Contains("f"))
							{
								watch = true;
							}
							
							var number = 0;
							try
							{
								// If the conversion throws, number stays 0, and a zero or negative
								// result leaves lineCount unchanged.
								number = Convert.ToInt32(param.Substring(1,len).Replace("f", ""));
							}
							catch(Exception)
							{
								//the only reason this should happen...if a 0 is entered--e.g. -0..
								//that's fine, keep lineCount at default 10.
							}
							
							//param is a number, so set lineCount to number
							if(number > 0)
							{
								lineCount = number;
							}
						}
					} //end starts with "-" check
				} //end for
				
				//set our last param that is not a flag as the filename
				path = args.LastOrDefault(arg => !arg.StartsWith("-"));
			}
			else if(args.Length == 1)
			{
				//Paramter does not start with a flag, so must be a path. Default to lineCount/10 & watch
				//false or whatever defaults exist.
				path = args[0];
			}
		}
	} //end class
	
} //end namespace
