using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalreTo
{
    // PLACEHOLDER: being written; replace whole file.
    internal sealed class PhoneCanvas : Control
    {
        public event Action<string> CommandRequested;
        public event Action<string> UrlRequested;
        public event Action CloseRequested;

        public PhoneCanvas(Image logoImage) { }
        public void ResetForOpen() { }
        public void ShowNotice(string message) { }
        public void UpdateBankState(string line) { }
        public void UpdatePhoneEvent(string line) { }
    }
}
