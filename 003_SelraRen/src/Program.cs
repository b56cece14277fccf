namespace SelraRen
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Threading;
    using System.Windows.Forms;

    internal static class Program
    {
        /// <summary>
        /// Started by 006 with one JSON argument (ItemLinks, MutexName, IncognitoMode, IsMuted, IsContentStretched,
        /// LayoutSplitViewType, RssConfigs, BordersSettings); one window per MutexName.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            var arguments = JObject.Parse(args[0]);
            var mutexName = (string)arguments["MutexName"];

            using (var mutex = new Mutex(true, mutexName, out var createdNew))
            {
                if (!createdNew)
                {
                    return;
                }

                Application.EnableVisualStyles();
                Application.Run(new BrowserForm(mutexName, BrowserForm.ReadPlaylist(arguments)));
            }
        }
    }
}
