/*
 * Manages one license object through activation, validation, offline activation and registration.
 * It hands network calls to an ILicenseService, storage to an ILicenseProvider, and machine
 * identity and unlock-code checks to an IRegistrationProvider. Activate and Validate stamp the
 * machine's registration number onto the license, add string keys to its Errors for expiry or a
 * bad unlock code, and treat any error as failure. Only on success is the license saved and
 * IsValid, IsRegistered and IsLoaded set, and LicenseLoaded fires when IsLoaded turns true. The
 * attribute queries answer empty, false or null until the license is valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;

namespace LorroMex.Core.Licensing
{
    public class LicenseManager<T> : ILicenseManager<T> where T : class, ILicense, new()
    {
        protected const string OfflineAttributeName = "offline";
        private bool _isLoaded;

        public LicenseManager(ILicenseService licenseService,
                              ILicenseProvider<T> licenseProvider,
                              IRegistrationProvider registrationProvider,
                              ILogger logger)
        {
            LicenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            LicenseProvider = licenseProvider ?? throw new ArgumentNullException(nameof(licenseProvider));
            RegistrationProvider = registrationProvider ?? throw new ArgumentNullException(nameof(registrationProvider));
            Logger = logger;
        }

        protected ILicenseService LicenseService { get; set; }
        protected ILicenseProvider<T> LicenseProvider { get; set; }

        public IRegistrationProvider RegistrationProvider { get; set; }

        public ILogger Logger { get; }

        #region Interface Implementation

        public bool IsValid { get; protected set; }

        public bool IsRegistered { get; protected set; }

        public string GetRegistrationNumber => RegistrationProvider.GetRegistrationNumber();

        /// <summary>
        /// False when the license has no attribute map; unlike HasAttribute, this does not look at
        /// IsValid.
        /// </summary>
        public bool IsOfflineActivation => License.Attributes?.ContainsKey(OfflineAttributeName) ?? false;

        public bool IsLoaded
        {
            get { return _isLoaded; }
            protected set
            {
                var oldValue = _isLoaded;
                _isLoaded = value;

                // Fires only on a false-to-true change, so repeated successful calls raise the
                // event once.
                if (oldValue != value && value)
                {
                    LicenseLoaded?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public T License { get; protected set; }

        public Dictionary<string, string> Errors => License.Errors;

        public LicenseAttribute[] GetAttributes()
        {
            // An invalid license exposes no attributes even if it carries some.
            if (License == null || !IsValid) return new LicenseAttribute[0];

            return License.Attributes.Values.ToArray();
        }

        public bool HasAttribute(string attributeName)
        {
            if (License == null || !IsValid) return false;

            return License.Attributes?.ContainsKey(attributeName) ?? false;
        }

        public LicenseAttribute GetAttribute(string attributeName)
        {
            // Goes through HasAttribute, so it returns null both for a missing name and for an
            // invalid license.
            if (!HasAttribute(attributeName)) return null;

            return License.Attributes[attributeName];
        }

        public async Task<T> Activate(string softwareKey, string deactivateRegNum = null)
        {
            // Builds a fresh license for the key; deactivateRegNum is only passed on to the
            // service.
            var newLicense = CreateNewLicense(softwareKey);

            newLicense = EnforceRegistrationNumber(newLicense);

            Logger.Debug("Activating license key " + softwareKey);

            // License is replaced even when activation fails, so the returned errors are also
            // visible through Errors.
            License = await LicenseService.Activate(newLicense, deactivateRegNum);

            // A null reply keeps the locally built license, marked with unknown_error.
            if (License == null)
            {
                License = newLicense;
                License.Errors.Add("unknown_error", null);
            }

            License = EnforceRegistrationNumber(License);

            // ExpirationDate is nullable, and a null date compares false here, so a license
            // without a date is not counted as expired.
            if (License.ExpirationDate < DateTime.Today)
            {
                License.Errors.Add("License_expired", null);
            }

            if (!RegistrationProvider.IsUnlockCodeValid(License))
            {
                License.Errors.Add("unlockcode_invalid", null);
            }

            if (string.IsNullOrEmpty(License.SoftwareKey))
            {
                License.Errors.Add("softwarekey_required", null);
            }

            // Any error returns here without saving; IsValid and the other flags keep their
            // earlier values.
            if (License.Errors != null && License.Errors.Any()) return License;

            LicenseProvider.SaveLicense(License);

            IsValid = true;
            IsRegistered = License.Registered;
            IsLoaded = true;

            return License;
        }

        public async Task<T> Validate()
        {
            // Starts from the license in memory, then the stored one, then a blank one that
            // carries only the registration number.
            T defaultLicense = License ?? LicenseProvider.GetStoredLicense() ?? CreateNewLicense();

            // An offline-activated license is first sent through Activate, which can replace
            // License and save it; the checks below still work on defaultLicense.
            if (defaultLicense?.Attributes?.ContainsKey(OfflineAttributeName) == true)
            {
                await Activate(defaultLicense.SoftwareKey);
            }

            // Cleared before the network call, so every path below that does not succeed leaves it
            // false.
            IsValid = false;

            defaultLicense = EnforceRegistrationNumber(defaultLicense);

            Logger.Debug("Validating license for reg num: " + defaultLicense.RegistrationNumber);

            T ws;
            try
            {
                // If the service throws, a new license is built that carries unknown_error with
                // the exception's message.
                ws = await LicenseService.Validate(defaultLicense);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                ws = CreateNewLicense(defaultLicense.SoftwareKey, defaultLicense.UnlockCode);
                ws.Errors = new Dictionary<string, string> { { "unknown_error", ex.Message } };
            }

            // The server's date is used when present; otherwise the local license's date decides.
            // Example: a null server date and a local date of yesterday give expired.
            var expired = false;
            if (ws.ExpirationDate.HasValue)
            {
                if (ws.ExpirationDate < DateTime.Today)
                {
                    expired = true;
                }
            }
            else if (defaultLicense.ExpirationDate.HasValue)
            {
                if (defaultLicense.ExpirationDate < DateTime.Today)
                {

                    expired = true;
                }
            }

            if (ws.Errors.Count > 0 && !expired)
            {
                Logger.Warn("License validation contained errors and is not expired");
                // LicenseService in this document adds device_offline when the request fails or
                // the reply can't be parsed. In that case an unexpired license with a valid local
                // unlock code is accepted as it is, without saving it again.
                if (RegistrationProvider.IsUnlockCodeValid(defaultLicense) && ws.Errors.ContainsKey("device_offline"))
                {
                    Logger.Warn("Local license is valid, assuming slow network.");
                    License = defaultLicense;
                    IsValid = true;
                    IsRegistered = License.Registered;
                    IsLoaded = true;

                    return defaultLicense;
                }
            }

            // Otherwise the service's result, errors included, becomes the current license.
            License = ws;

            if (License == null)
            {
                License = defaultLicense;
                License.Errors.Add("unknown_error", null);
            }

            License = EnforceRegistrationNumber(License);

            // Checked again on the final license, so an expiry also lands in Errors.
            if (License.ExpirationDate < DateTime.Today)
            {
                License.Errors.Add("license_expired", null);
                IsValid = false;
                Logger.Error($"License expired {License.ExpirationDate:g} for key {License.SoftwareKey}");
            }

            if (!RegistrationProvider.IsUnlockCodeValid(License))
            {
                License.Errors.Add("unlockcode_invalid", null);
                Logger.Error("Unlock code is invalid for license key " + License.SoftwareKey);
            }

            if (License.Errors != null && License.Errors.Any())
            {
                Logger.Warn("License failed to validate");
                foreach (var x in License.Errors)
                {
                    Logger.Warn("License Error: " + x.Key + " " + x.Value);
                }
                return License;
            }

            Logger.Debug("License validated successfully");
            // Only a result with no errors is persisted.
            LicenseProvider.SaveLicense(License);

            IsValid = true;
            IsRegistered = License.Registered;
            IsLoaded = true;

            return License;
        }

        public void ActivateOffline(string softwareKey, string unlockCode)
        {
            // Without a usable license, a new one is built for the given key and marked offline.
            // Otherwise only the unlock code changes, and softwareKey is ignored.
            if (License == null
                || string.IsNullOrWhiteSpace(License.SoftwareKey)
                || string.IsNullOrWhiteSpace(License.UnlockCode))
            {
                License = CreateNewLicense(softwareKey, unlockCode);
                SetOfflineAttribute();
            }
            else
            {
                License.UnlockCode = unlockCode;
            }

            // License keeps the new unlock code even when this check fails and throws.
            if (!RegistrationProvider.IsUnlockCodeValid(License))
            {
                IsValid = false;
                throw new InvalidOperationException("Unlock code is invalid. Cannot activate.");
            }

            LicenseProvider.SaveLicense(License);

            IsValid = true;
            IsRegistered = License.Registered;
            IsLoaded = true;
        }

        public async Task<TReg> Register<TReg>(TReg info) where TReg : RegistrationData
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info = await LicenseService.Register(info);

            // Only a positive reply updates License; a failed registration leaves IsRegistered
            // untouched. License must already be set.
            if (info.IsRegistered)
            {
                IsRegistered = License.Registered = info.IsRegistered;
            }

            return info;
        }

        #endregion

        public event EventHandler LicenseLoaded;

        public void SetOfflineAttribute()
        {
            var attr = new LicenseAttribute
            {
                Active = true,
                Description = "License activated offline",
                ExpirationDate = null
            };

            // Replaces the whole attribute map, so any earlier attributes are dropped; License
            // must not be null.
            License.Attributes = new Dictionary<string, LicenseAttribute>
            {
                {OfflineAttributeName, attr}
            };
        }

        private T EnforceRegistrationNumber(T license)
        {
            // The license always ends up with this machine's number; a different non-empty number
            // is only logged. The same instance is modified and returned.
            var regnum = RegistrationProvider.GetRegistrationNumber();
            if (license.RegistrationNumber != regnum && !string.IsNullOrEmpty(license.RegistrationNumber))
            {
                Logger.Warn("License registration number '" + license.RegistrationNumber + "' does not match the current machine registration number: " + regnum);
            }

            license.RegistrationNumber = regnum;

            return license;
        }

        /// <summary>
        /// Virtual so subclasses can fill other fields; the new() constraint on T supplies the
        /// constructor.
        /// </summary>
        protected virtual T CreateNewLicense(string softwareKey = null, string unlockCode = null)
        {
            var license = new T
            {
                RegistrationNumber = GetRegistrationNumber,
                SoftwareKey = softwareKey,
                UnlockCode = unlockCode
            };
            return license;
        }
    }
}
