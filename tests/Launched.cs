/*
 * Runs a built program as a child dotnet process with the given arguments and environment. Its
 * standard output and error lines are gathered into one buffer under a lock, because both streams
 * report on their own threads. WaitFor polls that buffer every 100 ms until the text appears, the
 * process exits or 30 seconds pass, and returns the text either way. Exit waits for the process to
 * end, and Dispose kills it together with its child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;


namespace Tests
{
	public class Launched : IDisposable
	{
		readonly Process Process = new Process();

		readonly StringBuilder Output = new StringBuilder();

		public Launched(string dll, Dictionary<string, string> environment, params string[] args)
		{
			Process.StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };

			// The dll is looked up in the test run's own output folder, so both programs have to
			// be built into it.
			Process.StartInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));

			foreach (string arg in args)
				Process.StartInfo.ArgumentList.Add(arg);

			foreach (var variable in environment)
				Process.StartInfo.Environment[variable.Key] = variable.Value;

			Process.OutputDataReceived += (sender, e) => Append(e.Data);

			Process.ErrorDataReceived += (sender, e) => Append(e.Data);

			Process.Start();

			Process.BeginOutputReadLine();

			Process.BeginErrorReadLine();
		}

		void Append(string line)
		{
			lock (Output)
				Output.AppendLine(line);
		}

		public string Text
		{
			get
			{
				lock (Output)
					return Output.ToString();
			}
		}

		public string WaitFor(string text)
		{
			for (int i = 0; i < 300 && !Text.Contains(text) && !Process.HasExited; i++)
				Thread.Sleep(100);

			return Text;
		}

		public string Exit()
		{
			Process.WaitForExit();

			return Text;
		}

		public void Dispose()
		{
			Process.Kill(true);
		}
	}
}
