/*
 * Exposes installation-mode settings for data binding by wrapping an ILogicInterface and raising
 * change notifications for values derived from it. A folder change reported by the logic
 * re-announces the path preview, and toggling the multi-user flag clears the folder and announces
 * all three dependent properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaLor
{
    public class State : INotifyPropertyChanged
    {
        private readonly ILogicInterface logic;

        public event PropertyChangedEventHandler PropertyChanged;

        private bool multiUserInstallation = true;

        public State(ILogicInterface logic)
        {
            this.logic = logic;

            // Lets the preview refresh when the folder changes through the logic rather than
            // through this class.
            logic.PropertyChanged += OnLogicPropertyChanged;
        }

        private void OnLogicPropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(logic.InstallationFolder))
            {
                OnPropertyChanged(nameof(InstallationPathPreview));
            }
        }

        private void OnPropertyChanged([CallerMemberName]string memberName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
        }

        public bool MultiUserInstallation
        {
            get => multiUserInstallation;
            set
            {
                if (multiUserInstallation != value)
                {
                    multiUserInstallation = value;
                    // Clearing the folder before notifying means bindings re-reading the preview
                    // see the reset value.
                    logic.SetInstallationFolder(null);
                    OnPropertyChanged(nameof(MultiUserInstallation));
                    OnPropertyChanged(nameof(InstallationPathPreview));
                    OnPropertyChanged(nameof(MultiUserInstallationOrNoAdmin));
                }
            }
        }

        /// <summary>
        /// False only for single-user mode chosen by an administrator.
        /// </summary>
        public bool MultiUserInstallationOrNoAdmin => multiUserInstallation || ! logic.IsAdministrator();

        public string InstallationPathPreview => multiUserInstallation ? logic.GetInstallationFolderSelection() : logic.GetMainFolder();
    }
}
