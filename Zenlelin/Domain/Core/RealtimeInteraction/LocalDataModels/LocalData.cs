using System;
using System.Collections.Generic;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;

namespace Zenlelin.Domain.Core.RealtimeInteraction.LocalDataModels
{
    /// <summary>
    /// The launchers a machine reports when the web client asks for its local data.
    /// </summary>
    public class LocalData
    {
        public string PhysicalAddress { get; set; }

        public DateTime LastUpdated { get; set; }

        public List<LocalLauncherViewModel> LocalLaunchers { get; set; } = new List<LocalLauncherViewModel>();
    }
}
