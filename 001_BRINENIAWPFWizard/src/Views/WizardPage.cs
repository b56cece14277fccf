namespace BRINENIA.WPFWizard.Views
{
    /// <summary>
    /// The wizard's pages in the order they are shown.
    /// </summary>
    public enum WizardPage
    {
        License,
        Configuration,
        DesktopSettings,
        Plan,
        Finish,
        FinishError
    }
}
