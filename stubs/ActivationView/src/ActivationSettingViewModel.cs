// Stand-in for the licence activation module, which stands for a licence server. It always
// refuses: Initialize finds no stored activation, so ActivatedResult stays null and the dialog is
// always asked for. No key, setting, argument, date or test passes it.
using System;

namespace Welbetor.LS.ICM.ActivationView
{
    public class ActivationSettingViewModel : IDisposable
    {
        public bool IsForceShowDialog { get; set; }
        public string Version { get; set; }
        public string InfoFolderPath { get; set; }
        public string LICENSE_FORMAT { get; set; }

        /// <summary>The activation found or made; always null here.</summary>
        public object ActivatedResult { get; private set; }

        public bool IsShowDialog => IsForceShowDialog || ActivatedResult == null;

        public string Message => "No licence activation is available. The application cannot be activated.";

        public void Initialize()
        {
            ActivatedResult = null;
        }

        public void Dispose()
        {
        }
    }
}
