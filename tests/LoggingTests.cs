/*
 * Checks where the two logging helpers send their messages. UnityThriftLogging writes to the
 * console only between EnableUnityLogging and DisableUnityLogging: plain logs go to standard
 * output, warnings, errors and exceptions to standard error. ProxyLogging passes each channel to
 * the function given for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Thrift.Proxy;
using Thrift.Unity;
using Xunit;

namespace UnityThrift.Tests
{
	public class LoggingTests : EngineTest
	{
		[Fact]
		public void UnityThriftLoggingReachesTheUnityConsoleOnlyWhileEnabled()
		{
			var output = new StringWriter();
			var previousOutput = Console.Out;
			// Standard output is swapped here and restored in finally; CaptureError handles
			// standard error.
			Console.SetOut(output);
			string errors;
			try
			{
				errors = CaptureError(() =>
				{
					UnityThriftLogging.Log("dropped before");
					UnityThriftLogging.EnableUnityLogging();
					UnityThriftLogging.Log("shown");
					UnityThriftLogging.LogWarning("warned");
					UnityThriftLogging.LogError("failed");
					UnityThriftLogging.LogException(new InvalidOperationException("thrown"));
					UnityThriftLogging.DisableUnityLogging();
					UnityThriftLogging.LogError("dropped after");
				});
			}
			finally
			{
				Console.SetOut(previousOutput);
			}

			// Only the plain log reached standard output; the messages sent before Enable and
			// after Disable were dropped.
			Assert.Equal("shown" + Environment.NewLine, output.ToString());
			Assert.Contains("Warning: warned", errors);
			Assert.Contains("Error: failed", errors);
			Assert.Contains("thrown", errors);
			Assert.DoesNotContain("dropped", errors);
		}

		[Fact]
		public void ProxyLoggingRoutesEachChannelToItsFunction()
		{
			var seen = new List<string>();
			// The warning function is null, so LogWarning("b") is dropped without an error.
			ProxyLogging.SetLoggingFuncs(msg => seen.Add("log " + msg), null, msg => seen.Add("error " + msg), ex => seen.Add("exception " + ex.Message));

			ProxyLogging.Log("a");
			ProxyLogging.LogWarning("b");
			ProxyLogging.LogError("c");
			ProxyLogging.LogException(new InvalidOperationException("d"));
			ProxyLogging.ClearLoggingFuncs();
			// After ClearLoggingFuncs, "e" reaches none of the functions.
			ProxyLogging.Log("e");

			Assert.Equal(new[] { "log a", "error c", "exception d" }, seen);
		}
	}
}
