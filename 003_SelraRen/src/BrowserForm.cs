namespace SelraRen
{
    using CefSharp;
    using log4net;
    using Newtonsoft.Json.Linq;
    using SelraRen.BaseImplementations;
    using SelraRen.DTOs;
    using SelraRen.Enums;
    using SelraRen.Helpers;
    using SelraRen.Models;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    /// <summary>
    /// The player window: the playlist item's links in its layout, each through a ChromiumBrowserFile, the RSS ticker
    /// below them, and the per-screen file watched for the next item or "stop". Its title is the MutexName, which
    /// holds the ScreenID that 006 looks for.
    /// </summary>
    public class BrowserForm : Form
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly string[] GridSizes = { "One", "Two", "Three" };

        private readonly string _mutexName;
        private readonly FileSystemWatcher _watcher;
        private readonly Panel _tickerPanel = new Panel { Dock = DockStyle.Bottom, Visible = false };
        private readonly Label _tickerLabel = new Label { AutoSize = true };
        private readonly Timer _tickerTimer = new Timer { Interval = 30 };
        private TableLayoutPanel _layout;
        private RssItem _rssItem;
        private string _lastFileContent;

        public BrowserForm(string mutexName, MclPlaylistDTO playlist)
        {
            _mutexName = mutexName;
            Text = mutexName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            BackColor = Color.Black;
            ForeColor = Color.White;
            _tickerPanel.Controls.Add(_tickerLabel);
            Controls.Add(_tickerPanel);
            _tickerTimer.Tick += TickerTimer_Tick;

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.PublisherName, Constants.ChromeLauncherFilesFolder);
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder) { SynchronizingObject = this };
            _watcher.Changed += Watcher_Changed;
            _watcher.Created += Watcher_Changed;
            _watcher.EnableRaisingEvents = true;

            ShowPlaylist(playlist);
        }

        /// <summary>
        /// Reads 006's keys (ItemLinks in the argument, items in the per-screen file, IncognitoMode, BordersSettings)
        /// into the DTO beside those named alike.
        /// </summary>
        public static MclPlaylistDTO ReadPlaylist(JObject json)
        {
            var playlist = json.ToObject<MclPlaylistDTO>();
            playlist.Links = (json["ItemLinks"] ?? json["items"])?.ToObject<List<ItemLink>>() ?? new List<ItemLink>();
            playlist.IsIncognitoMode = (bool?)json["IncognitoMode"] ?? false;
            playlist.Borders = json["BordersSettings"]?.ToObject<BordersSettings>();
            return playlist;
        }

        /// <summary>
        /// The item's colours are read before a browser is made or anything shown changes, so a refused item (e.g. a
        /// bad colour) leaves the window playing what it played.
        /// </summary>
        private void ShowPlaylist(MclPlaylistDTO playlist)
        {
            // The layout's name gives columns X rows, then per cell how many rows (L) and columns (W) it spans.
            var match = Regex.Match(playlist.LayoutSplitViewType.ToString(), "^(One|Two|Three)X(One|Two|Three)(.*)$");
            var columns = Array.IndexOf(GridSizes, match.Groups[1].Value) + 1;
            var rows = Array.IndexOf(GridSizes, match.Groups[2].Value) + 1;
            var cells = match.Groups[3].Value.Split('_');
            var border = playlist.Borders?.Size ?? 0;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Padding = new Padding((border + 1) / 2) };
            if (border > 0)
            {
                layout.BackColor = Color.FromArgb(255, CssColor(playlist.Borders.Color));
            }
            for (var i = 0; i < columns; i++)
            {
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            }
            for (var i = 0; i < rows; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            }
            ShowTicker(playlist.RssConfigs);

            for (var i = 0; i < playlist.Links.Count; i++)
            {
                var link = playlist.Links[i];
                var browser = new ChromiumBrowserFile(Helper.GetLinks(link.Link).FirstOrDefault(), link, playlist.IsContentStretched)
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(border / 2)
                };
                if (playlist.IsIncognitoMode)
                {
                    browser.RequestContext = new RequestContext();
                }
                browser.FrameLoadEnd += (sender, e) => e.Browser.GetHost().SetAudioMuted(playlist.IsMuted);
                layout.Controls.Add(browser);
                var cell = i < cells.Length ? cells[i] : "";
                layout.SetRowSpan(browser, Span(cell, 'L'));
                layout.SetColumnSpan(browser, Span(cell, 'W'));
            }

            SuspendLayout();
            _layout?.Dispose();
            _layout = layout;
            Controls.Add(_layout);
            _layout.BringToFront();
            ResumeLayout();
        }

        private void ShowTicker(RssTickerSettings settings)
        {
            if (settings != null && settings.Equals(_rssItem?.RssTickerSettings))
            {
                return;
            }
            var rssItem = settings == null ? null : new RssItem(settings);
            var colors = settings == null ? null : new[] { CssColor(settings.TextColor), Color.FromArgb(255, CssColor(settings.BackgroundColor)) };
            _tickerTimer.Stop();
            _rssItem = rssItem;
            _tickerPanel.Visible = settings != null;
            if (settings == null)
            {
                return;
            }
            _tickerLabel.Font = new Font(Font.FontFamily, settings.TextSize, GraphicsUnit.Pixel);
            _tickerLabel.ForeColor = colors[0];
            _tickerLabel.Text = "";
            _tickerPanel.BackColor = colors[1];
            _tickerPanel.Height = _tickerLabel.PreferredHeight + 8;
            _tickerLabel.Top = 4;
            _tickerTimer.Start();
        }

        /// <summary>
        /// Moves the running text by ScrollSpeed; once it has left the bar, the next piece of the feed comes in
        /// from the other side (the feed goes round). At speed 0 the first piece stands still.
        /// </summary>
        private void TickerTimer_Tick(object sender, EventArgs e)
        {
            var step = _rssItem.RssTickerSettings.ScrollDirection == ScrollDirection.LeftToRight ? _rssItem.RssTickerSettings.ScrollSpeed : -_rssItem.RssTickerSettings.ScrollSpeed;
            _tickerLabel.Left += step;
            if (_tickerLabel.Text.Length > 0 && _tickerLabel.Right > 0 && _tickerLabel.Left < _tickerPanel.Width)
            {
                return;
            }
            if (_rssItem.RssFeed.Count > 0)
            {
                _tickerLabel.Text = _rssItem.RssFeed.Dequeue();
                _rssItem.RssFeed.Enqueue(_tickerLabel.Text);
            }
            _tickerLabel.Left = step < 0 ? _tickerPanel.Width : step > 0 ? -_tickerLabel.PreferredWidth : 0;
        }

        /// <summary>
        /// 006 writes the next item's JSON, or "stop", to the file named after the screen.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (!_mutexName.EndsWith(e.Name))
            {
                return;
            }
            try
            {
                var content = System.IO.File.ReadAllText(e.FullPath).Trim();
                if (content.Length == 0 || content == _lastFileContent)
                {
                    return;
                }
                _lastFileContent = content;
                if (content == Constants.StopCommand)
                {
                    Close();
                    return;
                }
                ShowPlaylist(ReadPlaylist(JObject.Parse(content)));
            }
            catch (Exception ex)
            {
                // 006 may not have finished writing; its next change brings the whole file.
                _log.Error($"Reading {e.FullPath}: {ex.Message}");
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _watcher.Dispose();
            _tickerTimer.Dispose();
            base.OnFormClosed(e);
        }

        private static int Span(string cell, char direction)
        {
            var match = Regex.Match(cell, direction + @"(\d)");
            return match.Success ? int.Parse(match.Groups[1].Value) : 1;
        }

        private static Color CssColor(string css)
        {
            return css.StartsWith("rgba") ? ColorHelper.FromRgbaString(css) : ColorHelper.FromRgbString(css);
        }
    }
}
