/*
 * The licence of one product: licensed during a trial counted from construction, or once the
 * licence server accepts a key entered by the user. onLicensed runs on every change.
 */
using System;
using System.Reflection;
using System.Threading;
using SOLNOTEC.License.Server;

namespace SOLNOTEC.License
{
    public class LicenseKey : IDisposable
    {
        private readonly string _product;
        private string _id;
        private string _bundle;
        private bool _trial = true;
        private bool _keyed = false;
        private readonly Timer _trialTimer;
        public Action onLicensed;

        public LicenseKey(Assembly assembly, int trialSeconds)
        {
            _product = assembly.GetName().Name;
            _trialTimer = new Timer(state => trialEnded(), null, trialSeconds * 1000L, Timeout.Infinite);
        }

        public bool isLicensed
        {
            get { return _trial || _keyed; }
        }

        public void setID(string id)
        {
            _id = id;
        }

        public void setBundle(string bundle)
        {
            _bundle = bundle;
        }

        /// <summary>
        /// A changed, non-empty key goes to the licence server; a refused key changes nothing.
        /// </summary>
        public void applyKey(bool found, bool changed, string key)
        {
            if (!found || !changed || string.IsNullOrWhiteSpace(key))
                return;

            if (LicenseServer.validate(_product, _id, _bundle, key.Trim()))
            {
                _keyed = true;
                onLicensed?.Invoke();
            }
        }

        public void Dispose()
        {
            _trialTimer.Dispose();
        }

        private void trialEnded()
        {
            _trial = false;
            onLicensed?.Invoke();
        }
    }
}
