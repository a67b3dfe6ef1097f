using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsMobile.PocketOutlook;
using SunscapeLib;
using System.Threading;

namespace Sunscape
{
	public class Gadget
	{
		public string FontFamily;
		public int FontSize;
		public Color FontColor;
		public int OffX;
		public int OffY;

		public Gadget(string FontFamily, int FontSize, Color FontColor, int OffX, int OffY)
		{
			this.FontFamily=FontFamily;
			this.FontSize=FontSize;
			this.FontColor=FontColor;
			this.OffX=OffX;
			this.OffY=OffY;
		}

	}
	
	internal static class Saver
	{
		//Used to kill the program if the user taps the skin
		public static Process SunscapeProc = Process.GetCurrentProcess();
	
		[MTAThread]
		static void Main()
		{
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.UnhandledException += new UnhandledExceptionEventHandler(GlobalExceptionHandler);

			//Kick off a thread to do the Splash and thus initialize much faster
			Thread splashThread = new Thread(new ThreadStart(StartSplash)); 
			// Background, so this thread never keeps the process alive once the main message loop
			// ends. Highest priority lets the splash paint while the main form initialises.
			splashThread.Priority = ThreadPriority.Highest; 
			splashThread.IsBackground = true; 
			splashThread.Start(); 
			// SunscapeMain closes the splash, so it waits until the splash exists and has its window.
			while (SunscapeMain.splashForm == null || !SunscapeMain.splashForm.IsHandleCreated)
			{
				Thread.Sleep(10);
			}

			//Start the main program threads
			Application.Run(new SunscapeMain());
		}

		/// <summary>
		/// Runs for unhandled exceptions from any thread.
		/// </summary>
		private static void GlobalExceptionHandler(object sender, UnhandledExceptionEventArgs args)
		{
			SunscapeMain.SetFullScreen(false);
			Exception exception = (Exception) args.ExceptionObject;
			MessageBox.Show("Please report this crash! Threw: " + exception.Message + " " + exception.StackTrace, "Oops");
		}

		/// <summary>
		/// The splash needs its own message loop because it is created on this thread, not the main
		/// one.
		/// </summary>
		private static void StartSplash() { Application.Run(SunscapeMain.splashForm = new Splash()); } 
	}
}
