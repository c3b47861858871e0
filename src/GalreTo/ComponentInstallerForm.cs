using System.Windows.Forms;

namespace GalreTo
{
    // PLACEHOLDER: being written; replace whole file.
    internal sealed class ComponentInstallerForm : Form
    {
        public ComponentInstallerForm(string manifestUrl, string assetsDirectory, string settingsDirectory, string currentFolder) { }
        public string InstalledSampPath { get; private set; }
    }
}
