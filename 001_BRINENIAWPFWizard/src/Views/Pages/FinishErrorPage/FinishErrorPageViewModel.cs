/*
 * Drives the error finish page. Next is relabelled as Exit and quits the wizard, Back and Cancel
 * are disabled, and a command exports the logs. ErrorTitle turns the wizard's final Status code
 * into a localised message.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using BRINENIA.WPFWizard.Commands;
using BRINENIA.WPFWizard.Helpers;

namespace BRINENIA.WPFWizard.Views.Pages.FinishErrorPage
{
    public class FinishErrorPageViewModel : PageViewModel
    {
        #region EventsHandlers

        /// <summary>
        /// View model initialisation
        /// </summary>
        /// <param name="wizardViewModel"></param>
        public FinishErrorPageViewModel(WizardViewModel wizardViewModel)
            : base(wizardViewModel)
        {
            NextButtonText = Localisation.FinishPage_ExitButtonText;
            // Quitting is the only action left on this page, and the command can always execute.
            NextPageCommand = new ExecuteCommands(_ => { wizardViewModel.Quit(); },
                _ => true);
            CanCancel = false;
            CanGoToPreviousPage = false;
            CanGoToNextPage = true;

            ExportLogsCommand = new ExecuteCommands(sender => { ExportZipHelper.ExportLogs(); }, null);
        }
        #endregion

        #region Properties

        public string ErrorTitle
        {
            get
            {
                // Status is cast to uint so it can be compared directly with the hex case labels,
                // which have the high bit set. Matching is exact, with no masking of any bits.
                switch ((uint)WizardViewModel.Status)
                {
                    case 0x80070002u:
                        return Localisation.FinishErrorPage_FinishErrorCouldntRetrieveInstallPackages;

                    case 0x80072EFDu:
                        return Localisation.FinishErrorPage_FinishErrorCouldntDownloadInstallPackages;

                    case 0x80070642u: // User canceled
                        return Localisation.FinishErrorPage_FinishErrorCanceled;

                    case 0x800713ECu: // Blocked installation because of .Net 462
                        return Localisation.FinishErrorPage_FinishErrorBlockedInstallationNet462;

                    case 0x80070643u:
                        return Localisation.Internet_Connection_Problem;

                    case 0x80072EE7u:
                        return Localisation.FinishErrorPage_FinishErrorConnectionError;

                    case 0x84BE0BC2u:
                        return Localisation.FinishErrorPage_FinishErrorSqlServerRebootPending;

                    default:
                        // Any unlisted code uses the generic text with its "[1]" placeholder
                        // replaced by Status.ToString(), so the raw code is still shown.
                        return Localisation.FinishErrorPage_FinishErrorUnknown.Replace("[1]", WizardViewModel.Status.ToString());
                }
            }
        }

        public override ICommand NextPageCommand { get; }

        public override ICommand ExportLogsCommand { get; }
        #endregion
    }
}
