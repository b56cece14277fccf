/*
 * Shows a browser control that applies a zoom level and an optional script after each page load,
 * then cycles through a list of links on a timer. The constructor copies the link's path, zoom and
 * duration before InitBrowser wires the handlers and sizes the timer. Each tick rereads the link
 * list from that path, loads the next entry and restarts the timer, so edits to the list apply on
 * the next rotation.
 */
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using log4net;
using SelraRen.Handlers;
using SelraRen.Helpers;
using SelraRen.Models;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using static SelraRen.BrowserForm;

namespace SelraRen.BaseImplementations
{
	public class ChromiumBrowserFile : ChromiumWebBrowser
	{
		private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

		private readonly string _filePath;

		private Timer _monitoringTimer;
		private TimeSpan? _duration = null;
		private int _zoomLevel = 100;
		/// <summary>
		/// Index of the next entry to load; starting at 1 means the first tick loads the second
		/// entry of the list.
		/// </summary>
		private int _currentIndex = 1;
		private bool _isContentStretched = true;
		private System.ComponentModel.IContainer components = null;


		public ChromiumBrowserFile(string url, ItemLink link, bool isContentStretched = true) : base(url)
		{
			this._filePath = link.Link;
			this._zoomLevel = link.ZoomLevel;
			this._duration = link.Duration;
			this._isContentStretched = isContentStretched;
			// Must run after the fields are set, because InitBrowser reads _duration to size the
			// timer interval.
			InitBrowser();
		}

		public ChromiumBrowserFile()
		{
			InitBrowser();
		}

		private void ChromiumBrowserFile_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
		{
			try
			{
				// Starts the rotation on the first loaded frame; later loads leave the running
				// timer alone. A link without a duration stays on its first page.
				if (!_monitoringTimer.Enabled && _duration.HasValue)
				{
					_monitoringTimer.Start();
				}

				if (_isContentStretched)
				{
					var script = Helper.GenerateJavaScript(e.Browser.MainFrame?.Url);
					e.Browser.ExecuteScriptAsync(script);
				}

				// Converts a percentage to Chromium's logarithmic zoom scale, where each step is a
				// factor of 1.2: 100 gives 0 and 144 gives 2.
				e.Browser.SetZoomLevel(Math.Log(_zoomLevel / 100.0) / Math.Log(1.2));
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}
		}

		private void ChromiumBrowserFile_LoadError(object sender, LoadErrorEventArgs e)
		{
			_log.Error($"Load error ex {e.ErrorCode}");
		}

		private void InitBrowser()
		{
			this.Location = new Point(0, 0);
			this.Name = "chromiumWebBrowser";
			this.TabIndex = 0;

			this.KeyboardHandler = new KeyboardHandler();
			this.RequestHandler = new CustomRequestHandler();

			this.FrameLoadEnd += ChromiumBrowserFile_FrameLoadEnd;
			this.LoadError += ChromiumBrowserFile_LoadError;
			_monitoringTimer = new Timer();
			// Without a duration (or through the parameterless constructor) the timer keeps its
			// default interval and is never started.
			if (_duration.HasValue)
			{
				// A zero duration gives an interval of 0, which a Windows Forms Timer rejects with
				// ArgumentOutOfRangeException.
				_monitoringTimer.Interval = (int)_duration.Value.TotalMilliseconds;
			}
			_monitoringTimer.Tick += Timer_Tick;

			this.BrowserSettings.Javascript = CefState.Enabled;
		}

		private void Timer_Tick(object state, EventArgs e)
		{
			try
			{
				// Stopped while the next page loads and restarted in finally, so an exception or
				// an empty list still retries one interval later.
				_monitoringTimer.Stop();

				var dataList = Helper.GetLinks(_filePath);

				if (dataList == null || dataList.Count == 0)
				{
					_log.Info("Data count is null");
					return;
				}

				// With three entries the loads go 1, 2, then 0; an index left past the end after
				// the list shrinks also resets to 0.
				if (_currentIndex >= dataList.Count)
				{
					_currentIndex = 0;
				}

				var selectedData = dataList[_currentIndex];

				this.Load(selectedData);
				_currentIndex = _currentIndex + 1;
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}
			finally
			{
				_monitoringTimer.Start();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing)
			{
				_monitoringTimer.Dispose();
			}

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
	}
}
