/*
 * Declares plain data holders for an installer: a register options class, three callback bundles
 * for installation, update and uninstallation whose delegate fields start out null, a class
 * describing an existing installation, and an Eto.Forms dialog that shows log lines read-only in a
 * scrollable text area.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using ZenmeRa.Models;

namespace DaltaLor
{
    public class RegisterOptions
    {
        /// <summary>
        /// Whether or not the cashiersystem should use a server-client-architecture.
        /// </summary>
        public bool UseMulticlient { get; set; } = false;
    }
    public class InstallationCallbacks {
        public Action<Colorscheme> BrandAction;
        public Action<InstallerStatus> StatusCallback;
        public Action<string> VersionAction;
        public Action<float> DownloadProgressAction;
        public Action<string> UmsUrlAction;
        /// <summary>
        /// The tuple pairs a callback taking a nullable int with a collection of ints, so a
        /// receiver can reply by invoking the first item.
        /// </summary>
        public Action<Tuple<Action<int?>, ICollection<int>>> ApidAction;
        public Action<Action<RegisterOptions>> RegisterOptionsAction;
        /// <summary>
        /// Receives the installation data together with a callback taking a bool.
        /// </summary>
        public Action<LcInstallationData,Action<bool>> IgnoreOverwriteAction;
    }
    public class UpdateCallbacks {
        public Action<Colorscheme> BrandAction;
        public Action<InstallerStatus> StatusCallback;
        public Action<float> DownloadProgressAction;
    }
    public class UninstallationCallbacks {
        public Action<InstallerStatus> StatusCallback;
    }
    public class LcInstallationData {
        public bool IsInstalled { get; set; } = false;
        public string Kennung { get; set; } = null;
    }
    public class LogViewerDialog : Dialog
    {
        public LogViewerDialog(string[] logEntries)
        {
            Title = "Log";
            MinimumSize = new Size(800, 800);
            Size = new Size(800, 800);
            Resizable = true;
            Topmost = true;
            Minimizable = false;
            MovableByWindowBackground = true;

            var logTextArea = new TextArea
            {
                Text = logEntries.Length > 0 ? String.Join("\n", logEntries) : "Keine Logs...\nDaten folgen",
                ReadOnly = true,
            };
            
            var layout = new DynamicLayout
            {
                Padding = 10
            };
            layout.BeginVertical();
            layout.AddRow(logTextArea);
            layout.EndVertical();

            Content = new Scrollable {Content = layout};
        }
    }
}
