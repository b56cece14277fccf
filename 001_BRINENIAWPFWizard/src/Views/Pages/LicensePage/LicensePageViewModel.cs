/*
 * View model for the license page: it loads an RTF license embedded in the assembly into a
 * FlowDocument for display. It keeps the acceptance flag in step with the wizard's shared package
 * configuration and allows the next page only once the license is accepted.
 */
using System.Windows;
using System.Windows.Documents;

namespace BRINENIA.WPFWizard.Views.Pages.LicensePage
{
	public class LicensePageViewModel : PageViewModel
	{
		private bool _isLicenseAccepted;
		private FlowDocument _licenseDocument;

		public LicensePageViewModel(WizardViewModel wizardViewModel) : base(wizardViewModel)
		{
			using (var rtfStream =
				System.Reflection.Assembly.GetExecutingAssembly()
					.GetManifestResourceStream("BRINENIA.WPFWizard.License.rtf"))
			{
				var licenseDocument = new FlowDocument();
				var range = new TextRange(licenseDocument.ContentStart, licenseDocument.ContentEnd);
				range.Load(rtfStream, DataFormats.Rtf);
				LicenseDocument = licenseDocument;
			}

			// Read from the shared configuration, so an acceptance recorded there earlier shows
			// again and keeps Next enabled.
			_isLicenseAccepted = WizardViewModel.PackageCombinationConfiguration.IsLicenseAccepted;

			CanCancel = true;
			CanGoToPreviousPage = true;
			CanGoToNextPage = _isLicenseAccepted;
		}

		public FlowDocument LicenseDocument
		{
			get { return _licenseDocument; }
			set
			{
				if (_licenseDocument != value)
				{
					_licenseDocument = value;
					OnPropertyChanged(nameof(LicenseDocument));
				}
			}
		}
		public bool IsLicenseAccepted
		{
			get { return _isLicenseAccepted; }
			set
			{
				if (_isLicenseAccepted != value)
				{
					// Also stored in the shared configuration, which is where the constructor
					// reads it back.
					WizardViewModel.PackageCombinationConfiguration.IsLicenseAccepted = value;

					_isLicenseAccepted = value;
					OnPropertyChanged(nameof(IsLicenseAccepted));
					CanGoToNextPage = value;
				}
			}

		}

	}
}
