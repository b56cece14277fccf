/*
 * Backs the desktop-settings page with navigation flags and one command. The command tests whether
 * the configured remote domain and port accept a TCP connection and reports the outcome in a
 * message box.
 */
using Zenlelin.Common.Domain.Enums;
using BRINENIA.WPFWizard.Commands;
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Forms;

namespace BRINENIA.WPFWizard.Views.Pages.DesktopSettings
{
    public class DesktopSettingsPageViewModel : PageViewModel
    {
        public DesktopSettingsPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            CanCancel = true;
            CanGoToPreviousPage = true;
            CanGoToNextPage = true;

            ConnectToRemoteServer = new ExecuteCommands(_ => {
                using (var tcpClient = new TcpClient())
                {
                    System.Threading.WaitHandle waitHandle = null;
                    try
                    {
                        // BeginConnect plus a two-second WaitOne bounds the attempt. On timeout
                        // the client is closed and a TimeoutException joins the common failure
                        // path. If the port can't be converted, Convert.ToInt32 throws and is
                        // caught the same way.
                        var result = tcpClient.BeginConnect(wizardViewModel.PackageCombinationConfiguration.DesktopSettingsDomain, Convert.ToInt32(wizardViewModel.PackageCombinationConfiguration.DesktopSettingsPort), null, null);
                        waitHandle = result.AsyncWaitHandle;
                        if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2), false))
                        {
                            tcpClient.Close();
                            throw new TimeoutException();
                        }
                        
                        tcpClient.EndConnect(result);
                        System.Windows.Forms.MessageBox.Show("Connection succeeded");
                        
                    }
                    catch(Exception ex)
                    {
                        // Failures are logged at Error level through the bootstrapper engine
                        // before the user sees the generic message.
                        wizardViewModel.Bootstrapper.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, "Error: " + ex.Message);
                        System.Windows.Forms.MessageBox.Show("Connection failed");
                    }
                    finally
                    {
                        // Closes the wait handle taken from the async result, whether or not the
                        // connect succeeded.
                        waitHandle?.Close();
                    }
                }
            }, _ => true);
        }

        public ExecuteCommands ConnectToRemoteServer { get; }
    }
}
