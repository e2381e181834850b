/*
 * Talks to a license server over HTTP. Each public call posts form fields through SendPostRequest
 * to an endpoint under LicenseServerUrl and deserializes the JSON reply into the caller's type.
 * Activate, Validate, Deactivate and Register catch the failures they list and, instead of
 * throwing, add error keys to the object they were given and return it. Each caught failure adds
 * its cause together with device_offline. LicenseServiceException carries a status code whose
 * fixed message becomes the exception text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using LorroMex.Logging;
using Newtonsoft.Json;

namespace LorroMex.Core.Licensing
{
    public class LicenseService : ILicenseService
    {
        public LicenseService(string licenseUrl, ILogger logger)
        {
            Logger = logger;
            LicenseServerUrl = licenseUrl;
        }

        public ILogger Logger { get; }

        public string LicenseServerUrl { get; set; }

        protected virtual string ValidateEndpoint => "/validate";

        protected virtual string ActivateEndpoint => "/activate";

        protected virtual string RegisterEndpoint => "/register";

        protected virtual string DeactivateEndpoint => "/deactivate";

        public async Task<T> Activate<T>(T data, string deactivateRegNum = null) where T : ILicense
        {
            var parameters = new Dictionary<string, string>
            {
                { "softwarekey", data.SoftwareKey },
                { "regnum", data.RegistrationNumber }
            };

            // Added only when a value is given.
            if (deactivateRegNum != null)
            {
                parameters.Add("deactivate_regnum", deactivateRegNum);
            }

            try
            {
                // On success the server's object replaces data; after a caught failure, data is
                // still the caller's object.
                data = await SendPostRequest<T>(parameters, ActivateEndpoint);
            }
            catch (LicenseServiceException)
            {
                // Dictionary.Add throws if the key is already in Errors, and Errors must not be
                // null here.
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }

            return data;
        }

        public async Task<T> Validate<T>(T data) where T : ILicense
        {
            var parameters = new Dictionary<string, string>
            {
                { "softwarekey", data.SoftwareKey },
                { "regnum", data.RegistrationNumber }
            };

            try
            {
                data = await SendPostRequest<T>(parameters, ValidateEndpoint);
            }
            catch (LicenseServiceException)
            {
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (TaskCanceledException)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }

            return data;
        }

        public async Task<T> Deactivate<T>(T data) where T : ILicense
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "softwarekey", data.SoftwareKey },
                    { "regnum", data.RegistrationNumber }
                };

                data = await SendPostRequest<T>(parameters, ValidateEndpoint);
            }
            catch (LicenseServiceException)
            {
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }

            return data;
        }

        public async Task<T> Register<T>(T data) where T : RegistrationData
        {
            try
            {
                var parameters = GetPostVariables(data);

                data = await SendPostRequest<T>(parameters, RegisterEndpoint);
            }
            catch (LicenseServiceException)
            {
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }

            return data;
        }

        protected virtual IEnumerable<KeyValuePair<string, string>> GetPostVariables<T>(T data)
        {
            // Round-trips through JSON so every serialized property becomes a field. Values are
            // cast with as string, so non-string values become null: with IsRegistered true,
            // registered maps to null. The same happens to the error map.
            var json = JsonConvert.SerializeObject(data);
            var dic = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

            var list = dic.ToDictionary(p => p.Key, p => p.Value as string);

            return list;
        }

        protected virtual async Task<T> SendPostRequest<T>(IEnumerable<KeyValuePair<string, string>> postVariables, string endpoint)
        {
            // ArgumentNullException is not in the callers' catch lists, so a missing URL reaches
            // whoever called the public method.
            if (string.IsNullOrWhiteSpace(LicenseServerUrl))
            {
                throw new ArgumentNullException(nameof(LicenseServerUrl), "License server URL must be set");
            }

            Logger.Debug("Posting license server " + endpoint + " request");

            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(LicenseServerUrl);
                    client.Timeout = TimeSpan.FromSeconds(5);

                    var content = new FormUrlEncodedContent(postVariables);

                    var response = await client.PostAsync(endpoint, content);
                    // A non-success status becomes an HttpRequestException, which is handled below
                    // like an unreachable server.
                    response.EnsureSuccessStatusCode();

                    var responseString = await response.Content.ReadAsStringAsync();

                    try
                    {
                        // Keeps only the text after the last closing div. Example:
                        // <div>note</div>{"a":1} is cut to </div>{"a":1}, and Replace leaves
                        // {"a":1}.
                        if (responseString.Contains("</div>"))
                        {
                            responseString = responseString.Substring(responseString.LastIndexOf("</div>", StringComparison.Ordinal)).Replace("</div>", string.Empty);
                        }

                        return JsonConvert.DeserializeObject<T>(responseString);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                        Logger.Warn("Failed to parse response: " + responseString);
                        // Any parse failure becomes InvalidResponse carrying the raw body, which
                        // the public methods catch.
                        throw new LicenseServiceException(LicenseServiceException.StatusCodes.InvalidResponse, responseString);
                    }
                }
            }
            catch (HttpRequestException)
            {
                Logger.Warn("License Server unreachable");
                // Logged, then rethrown unchanged for the public methods to catch.
                throw;
            }
        }
    }

    public class LicenseServiceException : Exception
    {
        public LicenseServiceException(StatusCodes statusCode, string resultContent = null, HttpStatusCode? httpStatusCode = null, Exception innerException = null)
            : base(ConvertToMessage(statusCode), innerException)
        {
            ResultContent = resultContent;
            StatusCode = statusCode;
            HttpStatusCode = httpStatusCode;
        }

        protected string ResultContent { get; }

        public StatusCodes StatusCode { get; }

        public HttpStatusCode? HttpStatusCode { get; }

        public enum StatusCodes
        {
            Unknown,
            NotActivated,
            Expired,
            DeviceDeauthorized,
            HttpError,
            InvalidResponse,
            NetworkError,
            ActivationsExceeded
        }

        private static string ConvertToMessage(StatusCodes statusCode)
        {
            // Each named status has a message; a value outside the enum, such as (StatusCodes)99,
            // throws.
            switch (statusCode)
            {
                case StatusCodes.Unknown:
                    return "An unknown error occurred";
                case StatusCodes.NotActivated:
                    return "The license is not activated";
                case StatusCodes.Expired:
                    return "The license has expired";
                case StatusCodes.DeviceDeauthorized:
                    return "The device has been deauthorized";
                case StatusCodes.HttpError:
                    return "An HTTP error occurred";
                case StatusCodes.InvalidResponse:
                    return "Invalid response from server";
                case StatusCodes.NetworkError:
                    return "The license service was unreachable";
                case StatusCodes.ActivationsExceeded:
                    return "Too many activations for this software key";
                default:
                    throw new ArgumentOutOfRangeException(nameof(statusCode), statusCode, null);
            }
        }
    }
}
