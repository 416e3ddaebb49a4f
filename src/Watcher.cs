/*
 * Runs as a Windows service that keeps a comma-separated list of processes running. The
 * constructor reads ProcessName and LogPath from app settings and creates the log directory.
 * OnStart runs Watch on a separate thread, and OnStop aborts that thread. Watch checks each name
 * once a second and starts any program that is not running, using the executable path configured
 * for that name. Errors go to daily log files through SaveLog, which a lock keeps to one writer at
 * a time.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using System.Threading;

using Microsoft.Win32;
using System.IO;
using System.ServiceProcess;

namespace RalreLia
{
	public class Watcher : System.ServiceProcess.ServiceBase
	{
		#region 初始化数据

		private string ProcessName = string.Empty;
		
	    private object lockerForLog = new Object();  
		private string LogPath = string.Empty;

		private Thread thd = null;
	

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 构造函数
		/// </summary>
		public Watcher()
		{
			InitializeComponent();

			try
			{
				// A missing setting makes ToString throw, so the catch runs. If ProcessName is
				// missing, LogPath is still empty and the log file name is only the date.
				ProcessName = ConfigurationManager.AppSettings["ProcessName"].ToString();
				// LogPath is joined to the file name by plain string concatenation, so it needs a
				// trailing separator, e.g. C:\logs\ plus yyyyMMdd.log.
				LogPath = ConfigurationManager.AppSettings["LogPath"].ToString();

				if (!Directory.Exists(LogPath))
				{
					Directory.CreateDirectory(LogPath);
				}


			}
			catch (Exception ex)
			{
				this.SaveLog("读取配置档失败！错误描述为：" + ex.Message);

			}
		}

		#endregion

 
		#region Service Start Stop 事件操作
		/// <summary>
		/// Start 事件
		/// </summary>
		protected override void OnStart(string[] args)
		{
			try
			{
				// The thread runs Watch on a second instance, which reads the settings again in
				// its own constructor. thd is kept on this instance so that OnStop can reach it.
				Watcher myWatcher = new Watcher();

				thd = new Thread(new ThreadStart(myWatcher.Watch));
				thd.Start();
			}
			catch (Exception ex)
			{
				EventLog.WriteEntry("OnStart 出错，错误描述：" + ex.Message);
			}
		}

		/// <summary>
		/// Stop 事件
		/// </summary>
		protected override void OnStop()
		{
			try
			{
				thd.Abort();
			}
			catch (Exception ex)
			{
				EventLog.WriteEntry("OnStop 出错，错误描述：" + ex.Message);

			}
		}

		#endregion



		#region 进程监控程序


		/// <summary>
		/// 进程监控程序
		/// </summary>
		private void Watch()
		{
			while (true)
			{
				// An empty or missing list ends Watch, and with it the thread.
				if (ProcessName != null && ProcessName.Trim().Length > 0)
				{
					// For example, "a, b" splits into "a" and " b". Each part is trimmed before
					// use, and blank parts are skipped.
					string[] names = ProcessName.Trim().Split(',');

					foreach (string name in names)
					{
						try
						{
							if (name.Trim() != "")
							{
								//查看进程是否已经在运行?
								Process[] ps =Process.GetProcessesByName(name.Trim());

								//如果没有运行，则启动服务
								if (ps.Length == 0)
								{
									// The app setting whose key is the process name itself holds
									// the path of the program to start.
									string _FileName = ConfigurationManager.AppSettings[name.Trim()];

									if (_FileName == null || _FileName.Trim() == "")
									{
										// Throwing here skips only this name; the error is logged
										// and the other names are still checked in this pass.
										throw (new Exception("读取配置档失败！错误描述为：没有配置" + name.Trim() + "属性！"));
									}

									//启动进程
									Process _Process = new Process();
									_Process.StartInfo.FileName = _FileName;
									_Process.Start();
									// This releases only the Process object; the started program
									// keeps running.
									_Process.Dispose();
								}
							}
						}
						catch (Exception ex)
						{
							SaveLog("Watch 出错，错误描述：" + ex.Message);
						}
					}
				}
				else
				{
					return;
				}

				Thread.Sleep(1000);
			}
		}

		#endregion

		
		#region 记录LOG日志

		private void SaveLog(string strContent)
		{


			// Errors while logging are swallowed, so a failed write never stops the watch loop.
			try
			{
				// 加锁，以单线程方式写日志，避免日志写冲突
				lock (lockerForLog)
				{
					// OpenOrCreate followed by a seek to the end appends to the current day's
					// file.
					FileStream fs = new FileStream(LogPath + System.DateTime.Now.ToString("yyyyMMdd") + ".log", FileMode.OpenOrCreate);
					StreamWriter objWriter = new StreamWriter(fs);
					objWriter.BaseStream.Seek(0, SeekOrigin.End);
					objWriter.WriteLine("[" + System.DateTime.Now.ToString() + "]：" + strContent);
					objWriter.Flush();
					objWriter.Close();
					fs.Close();
				}
			}
			catch
			{
			}

		}

		#endregion 记录LOG日志
		


		#region 组件设计器生成的代码

		/// <summary> 
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary> 
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			
			this.ServiceName = "RalreLia";
		}


		#endregion

	}



}
