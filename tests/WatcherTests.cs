/*
 * Each test copies the built Watcher.exe into its own temp directory, writes an appSettings config
 * from key/value pairs, and starts it under mono-service. It then polls the file system for the
 * service's effects: lines appended to marker.txt by a generated script, the pid written to the
 * lock file, or messages in the day's log. Dispose kills any leftover processes and deletes the
 * directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace RalreLia.Tests
{
	/// <summary>
	/// 每个测试把编译好的 Watcher.exe 和它自己的配置档放进临时目录，像用户那样用 mono-service 启动
	/// </summary>
	public class WatcherTests : IDisposable
	{
		private readonly string dir = Directory.CreateTempSubdirectory().FullName + "/";
		/// <summary>
		/// The daily log file name the tests expect the service to write.
		/// </summary>
		private readonly string today = DateTime.Now.ToString("yyyyMMdd") + ".log";
		private Process host;
		private Process busy;

		/// <summary>
		/// Lets a test send a raw signal number to the pid read from the lock file.
		/// </summary>
		[DllImport("libc")]
		private static extern int kill(int pid, int signal);

		private void Start(string settings)
		{
			File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Watcher.exe"), dir + "Watcher.exe");
			File.WriteAllText(dir + "Watcher.exe.config", "<configuration><appSettings>" + settings + "</appSettings></configuration>");
			// --no-daemon keeps the service in the foreground so host can be awaited, -d sets its
			// working directory, and -l names the lock file that receives its pid.
			host = Process.Start("mono-service", "--no-daemon -d:" + dir + " -l:" + dir + "lock Watcher.exe");
		}

		private static string Key(string key, string value)
		{
			return "<add key=\"" + key + "\" value=\"" + value + "\"/>";
		}

		// 每运行一次就向 marker.txt 追加一行的脚本
		private string Marker()
		{
			File.WriteAllText(dir + "marker.sh", "#!/bin/sh\necho run >> " + dir + "marker.txt\n");
			Process.Start("chmod", "+x " + dir + "marker.sh").WaitForExit();
			return dir + "marker.sh";
		}

		private int Runs()
		{
			// Zero before the script has ever run, otherwise one line per run.
			return File.Exists(dir + "marker.txt") ? File.ReadAllLines(dir + "marker.txt").Length : 0;
		}

		private string Read(string path)
		{
			try
			{
				return File.ReadAllText(path);
			}
			catch (IOException)
			{
				// Missing files and reads that clash with the service's writes both raise
				// IOException, so polling just tries again.
				return "";
			}
		}

		private static bool Within(int milliseconds, Func<bool> check)
		{
			// Checks every 100 ms until the time runs out.
			for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(100))
			{
				if (check())
				{
					return true;
				}
			}
			// One last check catches a condition that became true during the final sleep.
			return check();
		}

		[Fact]
		public void StartsProgramThatIsNotRunningUntilStopped()
		{
			Start(Key("ProcessName", "marker") + Key("marker", Marker()) + Key("LogPath", dir + "log/"));
			Assert.True(Within(10000, () => Runs() > 0));
			Assert.True(Within(5000, () => Read(dir + "lock").Trim() != ""));

			// 向锁文件里的 pid 发 SIGTERM
			kill(int.Parse(Read(dir + "lock")), 15);

			Assert.True(host.WaitForExit(5000));
			int runs = Runs();
			// If the count stays the same after the host exits, nothing restarted the script.
			Thread.Sleep(2000);
			Assert.Equal(runs, Runs());
		}

		[Fact]
		public void LeavesRunningProgramAlone()
		{
			// A copy of sleep run as busy gives a live process with that name, so the watcher
			// should skip it.
			File.Copy("/bin/sleep", dir + "busy");
			busy = Process.Start(dir + "busy", "30");
			Start(Key("ProcessName", "busy,ghost") + Key("busy", Marker()) + Key("LogPath", dir + "log/"));

			// ghost 的错误写进日志，说明 busy 已经被检查过
			Assert.True(Within(10000, () => Read(dir + "log/" + today).Contains("没有配置ghost属性！")));
			// Leaves time for a wrongful start to show up as a marker line.
			Thread.Sleep(1500);
			Assert.Equal(0, Runs());
		}

		[Fact]
		public void LogsNameWithoutKeyAndStillStartsTheNext()
		{
			Start(Key("ProcessName", "ghost,marker") + Key("marker", Marker()) + Key("LogPath", dir + "log/"));

			Assert.True(Within(10000, () => Runs() > 0));
			Assert.Contains("Watch 出错，错误描述：读取配置档失败！错误描述为：没有配置ghost属性！", Read(dir + "log/" + today));
		}

		[Fact]
		public void LogsMissingProcessName()
		{
			Start(Key("LogPath", dir + "log/"));

			// LogPath 还没读到，日志落在 -d: 目录里
			Assert.True(Within(10000, () => Read(dir + today).Contains("读取配置档失败！")));
		}

		public void Dispose()
		{
			// busy stays null in tests that never start it.
			foreach (Process process in new[] { host, busy })
			{
				if (process != null && !process.HasExited)
				{
					process.Kill();
				}
			}
			Directory.Delete(dir, true);
		}
	}
}
