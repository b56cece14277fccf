/*
 * View model for the plan page, which allows only cancelling, with both back and next disabled.
 */
namespace BRINENIA.WPFWizard.Views.Pages.PlanPage
{
    public class PlanPageViewModel : PageViewModel
    {
        public PlanPageViewModel(WizardViewModel wizardViewModel) : base(wizardViewModel)
        {
            CanCancel = true;
            CanGoToPreviousPage = false;
            CanGoToNextPage = false;
        }
    }
}
