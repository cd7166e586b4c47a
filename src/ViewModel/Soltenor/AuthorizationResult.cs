/*
 * Turns the redirect URI that a browser sign-in ends on into a result: success with a code, a
 * protocol error, or an unknown error. FromUri merges the query and fragment parameters and checks
 * for error before code.
 */
using System;
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
    /// <summary>
    /// Outcome of the browser sign-in: the authorization code on success, the protocol error
    /// otherwise.
    /// </summary>
    public class AuthorizationResult
    {
        public AuthorizationStatus Status { get; set; }
        public string Code { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }
        public string State { get; set; }

        /// <summary>
        /// Reads code, state, error and error_description from the query or fragment of the
        /// redirect URI the browser reached.
        /// </summary>
        public static AuthorizationResult FromUri(string uri)
        {
            if (string.IsNullOrEmpty(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            {
                return new AuthorizationResult { Status = AuthorizationStatus.UnknownError, Error = "invalid_redirect_uri", ErrorDescription = "The redirect URI is missing or not valid." };
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Query and fragment are joined with '&', so a parameter may come from either. For
            // example, "?state=x#code=y" yields "state=x&code=y". Empty parts from a missing side
            // fail the length check below.
            foreach (var part in (parsed.Query.TrimStart('?') + "&" + parsed.Fragment.TrimStart('#')).Split('&'))
            {
                var pair = part.Split(new[] { '=' }, 2);
                // The first occurrence of a name wins, so the query takes precedence over the
                // fragment; names match case-insensitively.
                if (pair[0].Length > 0 && !values.ContainsKey(pair[0]))
                {
                    // '+' becomes a space before unescaping, as in form encoding. A name with no
                    // '=' gets an empty value.
                    values[pair[0]] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
                }
            }

            var result = new AuthorizationResult();
            values.TryGetValue("state", out var state);
            result.State = state;
            // Error is checked first, so a URI carrying both error and code is treated as a
            // protocol error.
            if (values.TryGetValue("error", out var error))
            {
                result.Status = AuthorizationStatus.ProtocolError;
                result.Error = error;
                values.TryGetValue("error_description", out var description);
                result.ErrorDescription = description;
            }
            else if (values.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code))
            {
                // A code parameter that is present but empty does not count as success.
                result.Status = AuthorizationStatus.Success;
                result.Code = code;
            }
            else
            {
                result.Status = AuthorizationStatus.UnknownError;
                result.Error = "unknown_error";
                result.ErrorDescription = "The redirect URI holds neither a code nor an error.";
            }
            return result;
        }
    }
}
