using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace MonoTail.Tests
{
	/// <summary>
	/// MainClass keeps its settings in static fields and prints to Console, so every test resets
	/// them and all tests stay in this one class, which xunit runs one test at a time.
	/// </summary>
	public class MainClassTests : IDisposable
	{
		private const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
		private readonly TextWriter console = Console.Out;
		private readonly StringWriter output = new StringWriter();
		private readonly string dir = Directory.CreateTempSubdirectory().FullName;

		public MainClassTests()
		{
			reset();
			Console.SetOut(output);
		}

		public void Dispose()
		{
			Console.SetOut(console);
			// A watched directory is left behind: deleting it would raise events in later tests.
			if(!(bool)get("watch"))
			{
				Directory.Delete(dir, true);
			}
		}

		private static void reset()
		{
			set("lineCount", 10);
			set("watch", false);
			set("path", null);
			set("fileWatchMap", new Dictionary<string, long>());
			set("lastFile", "");
		}

		private static void set(string name, object value)
		{
			typeof(MainClass).GetField(name, flags).SetValue(null, value);
		}

		private static object get(string name)
		{
			return typeof(MainClass).GetField(name, flags).GetValue(null);
		}

		private static void call(string name, params object[] args)
		{
			typeof(MainClass).GetMethod(name, flags).Invoke(null, args);
		}

		/// <summary>
		/// What Main does when not watching, without its wait for q.
		/// </summary>
		private static void tail(params string[] args)
		{
			call("parseArg", new object[] { args });
			call("printLastLines", get("path"));
		}

		private string takeOutput()
		{
			string text = output.ToString();
			output.GetStringBuilder().Clear();
			return text;
		}

		[Fact]
		public void tailPrintsTheLastLinesOfTheFile()
		{
			string file = Path.Combine(dir, "app.log");
			File.WriteAllLines(file, Enumerable.Range(1, 30).Select(i => "line " + i));

			tail("-3", file);

			Assert.Equal("line 28\nline 29\nline 30\n", takeOutput());
		}

		[Fact]
		public void tailOfAMissingFilePrintsTheException()
		{
			tail("-3", Path.Combine(dir, "missing.log"));

			Assert.StartsWith("printLastLines(): Exception: ", takeOutput());
		}

		[Fact]
		public void parseArgReadsFlagsAndTakesTheLastArgumentAsPath()
		{
			call("parseArg", new object[] { new[] { "-7", "app.log" } });
			Assert.Equal(7, get("lineCount"));
			Assert.Equal(false, get("watch"));
			Assert.Equal("app.log", get("path"));

			reset();
			call("parseArg", new object[] { new[] { "-f", "logs" } });
			Assert.Equal(true, get("watch"));
			Assert.Equal(10, get("lineCount"));
			Assert.Equal("logs", get("path"));

			reset();
			call("parseArg", new object[] { new[] { "-x", "app.log" } });
			Assert.Equal(10, get("lineCount"));
		}

		[Fact]
		public void watchPrintsANewFileWholeUnderItsHeader()
		{
			string file = Path.Combine(dir, "a.log");
			call("parseArg", new object[] { new[] { "-f", dir } });
			call("fileWatchFunction");

			// .NET's own writer locks the file until it closes it, and the program's four quick tries
			// to open it would fail; a file moved in whole is seen as a writer that takes no lock.
			File.WriteAllText(dir + ".new", "hello world\n");
			File.Move(dir + ".new", file);

			string text = "";
			for(int i = 0; i < 50 && !text.Contains("hello world\n"); i++)
			{
				Thread.Sleep(100);
				text = output.ToString();
			}
			Assert.Contains("File: " + file, text);
			Assert.Contains("hello world\n", text);
		}

		[Fact]
		public void printAllNewLinesPrintsOnlyWhatWasAppended()
		{
			string file = Path.Combine(dir, "a.log");
			File.WriteAllText(file, "first\n");
			call("printAllNewLines", file);
			Assert.Equal("first\n", takeOutput());

			File.AppendAllText(file, "second\n");
			call("printAllNewLines", file);
			Assert.Equal("second\n", takeOutput());
			// OnChanged reads the file again only while the stored position differs from its size.
			Assert.Equal(new FileInfo(file).Length, ((Dictionary<string, long>)get("fileWatchMap"))[file]);
		}

		[Fact]
		public void printAllNewLinesWarnsWhenAFileShrinksThenPrintsWhatIsAppended()
		{
			string file = Path.Combine(dir, "a.log");
			File.WriteAllText(file, "a longer first line\n");
			call("printAllNewLines", file);
			File.WriteAllText(file, "x\n");
			takeOutput();

			call("printAllNewLines", file);
			Assert.Contains("{warning}", takeOutput());

			File.AppendAllText(file, "after\n");
			call("printAllNewLines", file);
			Assert.Equal("after\n", takeOutput());
		}
	}
}
