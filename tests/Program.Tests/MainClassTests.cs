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

			reset();
			call("parseArg", new object[] { new[] { "app.log", "-50f" } });
			Assert.Equal(50, get("lineCount"));
			Assert.Equal(true, get("watch"));
			Assert.Equal("app.log", get("path"));
		}

		[Fact]
		public void watchPrintsANewFileWholeUnderItsHeader()
		{
			// A file path is watched through its directory.
			string watched = Path.Combine(dir, "b.log");
			File.WriteAllText(watched, "");
			call("parseArg", new object[] { new[] { watched, "-f" } });
			call("fileWatchFunction");
			File.AppendAllText(watched, "again\n");
			Assert.Contains("again\n", waitFor("again\n"));

			string file = Path.Combine(dir, "a.log");
			set("path", dir);
			call("fileWatchFunction");
			File.WriteAllText(file, "hello world\n");
			Assert.Contains("hello world\n", waitFor("hello world\n"));
			Assert.Contains("File: " + file, output.ToString());
		}

		private string waitFor(string expected)
		{
			string text = "";
			for(int i = 0; i < 50 && !text.Contains(expected); i++)
			{
				Thread.Sleep(100);
				text = output.ToString();
			}
			return text;
		}

		[Fact]
		public void printAllNewLinesPrintsOnlyWhatWasAppended()
		{
			string file = Path.Combine(dir, "a.log");
			File.WriteAllText(file, "first\n");
			call("printAllNewLines", file);
			Assert.Equal("first\n", takeOutput());

			// A writer that holds the file open, as a logger does, does not block the read.
			using(StreamWriter writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read)))
			{
				writer.Write("second\n");
				writer.Flush();
				call("printAllNewLines", file);
			}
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
