/*
 * Wraps the WiX bootstrapper given to the constructor, reads and writes the engine's string
 * variables by name, and gives derived view models a PropertyChanged event for WPF binding.
 */
using System.ComponentModel;

namespace BRINENIA.WPFWizard.Views
{
    public class BootstrapperAwareViewModel : INotifyPropertyChanged
    {
        public BootstrapperAwareViewModel(WixBootstrapper bootstrapper)
        {
            Bootstrapper = bootstrapper;
        }

        public WixBootstrapper Bootstrapper { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        public string GetBootstrapperStringVariable(string variableName)
        {
            return Bootstrapper.Engine.StringVariables[variableName];
        }

        public void SetBootstrapperStringVariable(string variableName, string variableValue)
        {
            Bootstrapper.Engine.StringVariables[variableName] = variableValue;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no handler attached, ?.Invoke does nothing instead of throwing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
