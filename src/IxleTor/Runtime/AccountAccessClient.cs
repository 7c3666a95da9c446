/*
 * Sends the email one-time-code steps for linking an email to a signed-in session and for logging
 * in by email, as JSON POSTs over HTTPS through the injected IJsonHttpClient. Each public method
 * builds its request with CreateRequest, which normalizes the email and code and adds a bearer
 * token when a session is given. SendAsync then sends it, ValidateResponse checks the status, and
 * the verify calls go on to ParseSession. Request calls need only a success status, while verify
 * calls also need a body that parses into an AuthSession. Failures surface as
 * AccountClientException carrying a failure kind and a status code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace IxleTor.Runtime
{
    public sealed class AccountAccessClient : IAccountAccessClient
    {
        /// <summary>
        /// Used when the caller passes no timeout; the value is copied into every request.
        /// </summary>
        private const int DefaultTimeoutSeconds = 15;
        /// <summary>
        /// Measured in characters and checked only for responses that must carry a session body.
        /// </summary>
        private const int MaxResponseLength = 64 * 1024;
        /// <summary>
        /// Applied to the email after trimming and lowercasing.
        /// </summary>
        private const int MaxEmailLength = 254;

        private readonly IJsonHttpClient httpClient;
        /// <summary>
        /// All four endpoint URLs are built once here, so the base URL cannot change for the life
        /// of the client.
        /// </summary>
        private readonly string linkRequestUrl;
        private readonly string linkVerifyUrl;
        private readonly string loginRequestUrl;
        private readonly string loginVerifyUrl;
        private readonly int timeoutSeconds;

        public AccountAccessClient(string apiBaseUrl, IJsonHttpClient httpClient, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            if (string.IsNullOrWhiteSpace(apiBaseUrl) || !Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out Uri apiUri))
            {
                throw new ArgumentException("API base URL is invalid.", nameof(apiBaseUrl));
            }

            if (!string.Equals(apiUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("API base URL must use HTTPS.", nameof(apiBaseUrl));
            }

            // Endpoint paths are appended by plain string concatenation, so a path added after a
            // query or fragment would land inside it.
            if (!string.IsNullOrEmpty(apiUri.UserInfo) || !string.IsNullOrEmpty(apiUri.Query) || !string.IsNullOrEmpty(apiUri.Fragment))
            {
                throw new ArgumentException("API base URL must not contain credentials, a query, or a fragment.", nameof(apiBaseUrl));
            }

            // A base ending in "/v1/" becomes "/v1", giving ".../v1/account/email/link/request"
            // rather than a doubled slash.
            string normalizedBaseUrl = apiBaseUrl.TrimEnd('/');
            linkRequestUrl = normalizedBaseUrl + "/account/email/link/request";
            linkVerifyUrl = normalizedBaseUrl + "/account/email/link/verify";
            loginRequestUrl = normalizedBaseUrl + "/account/email/login/request";
            loginVerifyUrl = normalizedBaseUrl + "/account/email/login/verify";
            // The URL checks run first, so an invalid URL is reported even when the client is also
            // null.
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            if (timeoutSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutSeconds), timeoutSeconds, "Account access timeout must be positive.");
            }

            this.timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// The current session's access token authorizes the request; a success status is all that
        /// is checked, and any body is ignored.
        /// </summary>
        public async Awaitable RequestEmailLinkOtpAsync(AuthSession currentSession, string email, CancellationToken cancellationToken)
        {
            if (currentSession == null)
            {
                throw new ArgumentNullException(nameof(currentSession));
            }

            await SendAcceptedAsync(CreateRequest(linkRequestUrl, email, null, currentSession), cancellationToken);
        }

        public async Awaitable<AuthSession> VerifyEmailLinkOtpAsync(
            AuthSession currentSession,
            string email,
            string otp,
            CancellationToken cancellationToken
        )
        {
            if (currentSession == null)
            {
                throw new ArgumentNullException(nameof(currentSession));
            }

            AuthSession linkedSession = await SendSessionAsync(
                CreateRequest(linkVerifyUrl, email, otp, currentSession),
                cancellationToken
            );
            // A successful HTTP reply is still refused with Rejected (status 400) when the
            // returned session is anonymous or belongs to another user, compared ordinally
            // ignoring case.
            if (linkedSession.IsAnonymous || !HasSameUserId(currentSession, linkedSession))
            {
                throw CreateRejectedException();
            }

            return linkedSession;
        }

        /// <summary>
        /// No session is passed, so this request carries no Authorization header.
        /// </summary>
        public async Awaitable RequestEmailLoginOtpAsync(string email, CancellationToken cancellationToken)
        {
            await SendAcceptedAsync(CreateRequest(loginRequestUrl, email, null, null), cancellationToken);
        }

        public async Awaitable<AuthSession> VerifyEmailLoginOtpAsync(string email, string otp, CancellationToken cancellationToken)
        {
            AuthSession session = await SendSessionAsync(CreateRequest(loginVerifyUrl, email, otp, null), cancellationToken);
            // Login must end in a non-anonymous session, otherwise Rejected with status 400.
            if (session.IsAnonymous)
            {
                throw CreateRejectedException();
            }

            return session;
        }

        /// <summary>
        /// A null or whitespace otp selects the email-only body, and anything else selects the
        /// verify body. Bad email or code input throws Rejected here, before any network call.
        /// </summary>
        private JsonHttpRequest CreateRequest(string url, string email, string otp, AuthSession session)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Content-Type", "application/json" },
                { "Accept", "application/json" },
            };
            if (session != null)
            {
                headers["Authorization"] = "Bearer " + session.AccessToken;
            }

            string normalizedEmail = NormalizeEmail(email);
            string body = string.IsNullOrWhiteSpace(otp)
                ? JsonUtility.ToJson(new EmailRequest(normalizedEmail))
                : JsonUtility.ToJson(new VerifyRequest(normalizedEmail, NormalizeOtp(otp)));
            return new JsonHttpRequest(url, "POST", body, timeoutSeconds, headers);
        }

        private async Awaitable SendAcceptedAsync(JsonHttpRequest request, CancellationToken cancellationToken)
        {
            JsonHttpResponse response = await SendAsync(request, cancellationToken);
            ValidateResponse(response, false);
        }

        private async Awaitable<AuthSession> SendSessionAsync(JsonHttpRequest request, CancellationToken cancellationToken)
        {
            JsonHttpResponse response = await SendAsync(request, cancellationToken);
            ValidateResponse(response, true);
            return ParseSession(response.Body);
        }

        /// <summary>
        /// Cancellation passes through unchanged so callers can tell it apart from failure. Every
        /// other exception is replaced by a Network failure with status 0, and the original is
        /// dropped.
        /// </summary>
        private async Awaitable<JsonHttpResponse> SendAsync(JsonHttpRequest request, CancellationToken cancellationToken)
        {
            try
            {
                return await httpClient.SendAsync(request, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw new AccountClientException(AccountClientFailure.Network, 0L, string.Empty, "Account access transport failed.");
            }
        }

        private static void ValidateResponse(JsonHttpResponse response, bool requireBody)
        {
            if (response == null)
            {
                throw new AccountClientException(AccountClientFailure.InvalidResponse, 0L, string.Empty, "Account access service returned no response.");
            }

            if (!response.IsSuccess)
            {
                throw CreateProtocolException(response);
            }

            // Only session responses need a body; an empty, whitespace-only or
            // over-65,536-character body is InvalidResponse with the real status code.
            if (requireBody && (string.IsNullOrWhiteSpace(response.Body) || response.Body.Length > MaxResponseLength))
            {
                throw new AccountClientException(AccountClientFailure.InvalidResponse, response.StatusCode, string.Empty, "Account access service returned an invalid response.");
            }
        }

        /// <summary>
        /// JsonUtility signals malformed JSON with ArgumentException, which becomes
        /// InvalidResponse. Every token field and the user id must be non-blank, and expiresAt must
        /// parse. A timestamp with no offset is read as UTC and stored as Unix seconds.
        /// </summary>
        private static AuthSession ParseSession(string responseBody)
        {
            SessionEnvelope envelope;
            try
            {
                envelope = JsonUtility.FromJson<SessionEnvelope>(responseBody);
            }
            catch (ArgumentException)
            {
                throw CreateInvalidResponseException();
            }

            SessionResponse session = envelope == null ? null : envelope.session;
            if (session == null ||
                string.IsNullOrWhiteSpace(session.accessToken) ||
                string.IsNullOrWhiteSpace(session.refreshToken) ||
                string.IsNullOrWhiteSpace(session.userId) ||
                !DateTimeOffset.TryParse(session.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset expiresAt))
            {
                throw CreateInvalidResponseException();
            }

            return new AuthSession(session.accessToken, session.refreshToken, expiresAt.ToUnixTimeSeconds(), session.userId, session.isAnonymous);
        }

        /// <summary>
        /// Maps non-success statuses. Any status of 500 or above is Server, 401 is Unauthorized,
        /// 400, 403, 404, 409 and 422 are Rejected, and 429 is RateLimited. Any other status, such
        /// as 418, is InvalidResponse.
        /// </summary>
        private static AccountClientException CreateProtocolException(JsonHttpResponse response)
        {
            long statusCode = response.StatusCode;
            if (statusCode >= 500)
            {
                return new AccountClientException(AccountClientFailure.Server, response.StatusCode, string.Empty, "Account access service failed.");
            }

            switch (statusCode)
            {
                case 401:
                    return new AccountClientException(AccountClientFailure.Unauthorized, response.StatusCode, string.Empty, "Account access authentication was rejected.");
                case 400:
                case 403:
                case 404:
                case 409:
                case 422:
                    return new AccountClientException(AccountClientFailure.Rejected, response.StatusCode, string.Empty, "Account access request was rejected.");
                case 429:
                    return new AccountClientException(AccountClientFailure.RateLimited, response.StatusCode, string.Empty, "Account access request was rate limited.");
                default:
                    return new AccountClientException(AccountClientFailure.InvalidResponse, response.StatusCode, string.Empty, "Account access service returned an unexpected response.");
            }
        }

        /// <summary>
        /// Reported with a fixed status of 200 because the reply itself succeeded and only its
        /// content was bad.
        /// </summary>
        private static AccountClientException CreateInvalidResponseException()
        {
            return new AccountClientException(AccountClientFailure.InvalidResponse, 200L, string.Empty, "Account access service returned invalid session data.");
        }

        /// <summary>
        /// Uses a fixed status of 400, since this also covers local input checks and session checks
        /// where no HTTP status applies.
        /// </summary>
        private static AccountClientException CreateRejectedException()
        {
            return new AccountClientException(AccountClientFailure.Rejected, 400L, string.Empty, "Account access request was rejected.");
        }

        /// <summary>
        /// Null becomes empty and is rejected. The length is taken after trimming, and no check is
        /// made on the address format.
        /// </summary>
        private static string NormalizeEmail(string email)
        {
            string normalized = email == null ? string.Empty : email.Trim().ToLowerInvariant();
            if (normalized.Length == 0 || normalized.Length > MaxEmailLength)
            {
                throw CreateRejectedException();
            }

            return normalized;
        }

        private static string NormalizeOtp(string otp)
        {
            // "1234567" fails on length, and "12 345" passes the length check but fails on the
            // space. Digits outside ASCII '0' to '9' are refused as well.
            string normalized = otp == null ? string.Empty : otp.Trim();
            if (normalized.Length != 6)
            {
                throw CreateRejectedException();
            }

            foreach (char character in normalized)
            {
                if (character < '0' || character > '9')
                {
                    throw CreateRejectedException();
                }
            }

            return normalized;
        }

        private static bool HasSameUserId(AuthSession first, AuthSession second)
        {
            return string.Equals(first.UserId, second.UserId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// JsonUtility serializes public fields by name, so these field names are the JSON keys on
        /// the wire and renaming one changes the request format.
        /// </summary>
        [Serializable]
        private sealed class EmailRequest
        {
            public string email;

            public EmailRequest(string email)
            {
                this.email = email;
            }
        }

        [Serializable]
        private sealed class VerifyRequest
        {
            public string email;
            public string otp;

            public VerifyRequest(string email, string otp)
            {
                this.email = email;
                this.otp = otp;
            }
        }

        /// <summary>
        /// The response must nest the session under a "session" key; a missing key leaves this
        /// field null, which ParseSession treats as invalid.
        /// </summary>
        [Serializable]
        private sealed class SessionEnvelope
        {
            public SessionResponse session;
        }

        [Serializable]
        private sealed class SessionResponse
        {
            public string accessToken;
            public string refreshToken;
            public string expiresAt;
            public string userId;
            /// <summary>
            /// A response that omits this key deserializes as false, that is, non-anonymous.
            /// </summary>
            public bool isAnonymous;
        }
    }
}
